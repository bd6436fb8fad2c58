/*
 * Turns a stored note body that may hold HTML into plain text. FromStoredBody strips every tag and
 * maps line-break, block-closing and block-opening tags to newlines. It then decodes entities,
 * turns non-breaking spaces into plain spaces and trims trailing whitespace from each line.
 * Finally it collapses blank lines and removes leading blank lines and trailing newlines. The
 * three generated regexes serve only this method.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Valdetec.Infrastructure.Categories;

internal static partial class ClassicNoteText
{
    public static string FromStoredBody(string stored)
    {
        ArgumentNullException.ThrowIfNull(stored);
        // Input with neither '<' nor '&' is returned as is, skipping the per-line trimming and
        // blank-line collapsing below.
        if (stored.IndexOf('<', StringComparison.Ordinal) < 0 &&
            stored.IndexOf('&', StringComparison.Ordinal) < 0)
        {
            return stored;
        }

        var builder = new StringBuilder(stored.Length);
        var cursor = 0;
        foreach (Match tag in Tags().Matches(stored))
        {
            builder.Append(stored, cursor, tag.Index - cursor);
            cursor = tag.Index + tag.Length;

            // For example, "<p>x</p>y" gives "x\ny": the opening p adds nothing because the
            // builder is still empty, and "</p>" matches LineBreaks.
            if (LineBreaks().IsMatch(tag.Value))
            {
                builder.Append('\n');
            }
            else if (BlockStarts().IsMatch(tag.Value) &&
                     builder.Length > 0 && builder[^1] != '\n')
            {
                builder.Append('\n');
            }
        }

        builder.Append(stored, cursor, stored.Length - cursor);

        // Entities are decoded only after tags are stripped, so an encoded "&lt;b&gt;" survives as
        // literal text instead of being removed as a tag.
        var decoded = WebUtility.HtmlDecode(builder.ToString()).Replace('\u00A0', ' ');

        var clean = new StringBuilder(decoded.Length);
        var blanks = 0;
        foreach (var raw in decoded.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.Length == 0)
            {
                // A second consecutive blank line is skipped, so at most one blank line separates
                // text.
                if (++blanks > 1)
                {
                    continue;
                }

                // Blank lines before the first text are dropped.
                if (clean.Length == 0)
                {
                    continue;
                }
            }
            else
            {
                blanks = 0;
            }

            clean.Append(line).Append('\n');
        }

        return clean.ToString().TrimEnd('\n');
    }

    [GeneratedRegex(@"^<\s*(br|/div|/p|/li|/h[1-6]|/tr)\b[^>]*>$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LineBreaks();

    [GeneratedRegex(@"^<\s*(div|p|li|h[1-6]|tr)\b[^>]*>$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BlockStarts();

    /// <summary>
    /// A '&lt;' with no later '&gt;' does not match and stays as literal text.
    /// </summary>
    [GeneratedRegex("<[^>]*>", RegexOptions.CultureInvariant)]
    private static partial Regex Tags();
}
