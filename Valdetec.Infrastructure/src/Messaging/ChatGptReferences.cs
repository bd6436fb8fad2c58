using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// ChatGPT-export citation spans. A <c>content_references</c> entry (with <c>type</c>,
/// <c>matched_text</c> = the span text inlined in <c>content.text</c>, optional <c>alt</c> with
/// markdown links and an optional <c>name</c>) is the full citation record. Inline tokens
/// (U+E200 <c>kind</c> U+E202 <c>payload</c> U+E201) carry no more: entity/product_entity
/// tokens become the entity's name from their JSON array payload, all other kinds render as
/// nothing. Legacy <c>【n†source】</c> citations are dropped.
/// </summary>
internal static partial class ChatGptReferences
{
    private const char SpanStart = '\uE200';
    private const char SpanEnd = '\uE201';
    private const char SpanSeparator = '\uE202';
    private const char OldCitationOpen = '【';
    private const char OldCitationClose = '】';
    private const char OldCitationDagger = '†';

    /// <summary>
    /// Renders one assistant reply's citation spans: <c>provider_metadata.content_references</c>
    /// entries replace their <c>matched_text</c> inline (longest first), the remaining
    /// U+E200…U+E201 tokens collapse to their payload or nothing, with whitespace tidied.
    /// </summary>
    public static string Render(string body, JsonElement metadata, List<string> links)
    {
        // Text with no markers comes back untouched, Tidy included.
        if (body.Length == 0 || !NeedsWork(body))
            return body;
        var text = body;
        if (metadata.ValueKind == JsonValueKind.Object
            && metadata.TryGetProperty("content_references", out var references)
            && references.ValueKind == JsonValueKind.Array)
        {
            // All pairs are gathered before any replacement so the length order holds across every
            // reference.
            var pairs = new List<(string Text, string Replacement)>();
            foreach (var reference in references.EnumerateArray())
            {
                if (reference.ValueKind != JsonValueKind.Object)
                    continue;
                var span = MessengerReaderSupport.JsonString(reference, "matched_text");
                // Spans without a marker are skipped because Replace substitutes every occurrence,
                // and plain words would otherwise be rewritten throughout the reply.
                if (span is null || span.Length == 0 || !NeedsWork(span))
                    continue;
                var type = MessengerReaderSupport.JsonString(reference, "type") ?? string.Empty;
                // Hidden and sources_footnote entries render as nothing and never reach Label, so
                // their URLs are not collected.
                pairs.Add((span, type is "hidden" or "sources_footnote" ? string.Empty : Label(reference, links)));
            }
            // Longest spans go first so that a span containing a shorter one is replaced whole. If
            // "ab" went before "abc", the "abc" text would no longer match.
            foreach (var (span, replacement) in pairs.OrderByDescending(item => item.Text.Length))
                text = text.Replace(span, replacement, StringComparison.Ordinal);
        }
        // Tokens that no reference covered are rendered here, after the reference substitution.
        text = Spans().Replace(text, match => SpanText(
            match.Groups["kind"].Value, match.Groups["payload"].Value));
        text = OldCitations().Replace(text, string.Empty);
        return Tidy(text);
    }

    /// <summary>Text of a reply with U+E200 tokens or legacy 【…†…】 citations left to render.</summary>
    private static bool NeedsWork(string text) => text.Contains(SpanStart, StringComparison.Ordinal)
        || (text.Contains(OldCitationOpen, StringComparison.Ordinal) && text.Contains(OldCitationDagger, StringComparison.Ordinal));

    /// <summary>
    /// ChatGPT's own source attribution for one reference: its <c>alt</c> markdown links
    /// (site names kept, URLs collected into <paramref name="links"/>), else the
    /// <c>name</c> field. Up to four names end up as " (a, b)".
    /// </summary>
    private static string Label(JsonElement reference, List<string> links)
    {
        var names = new List<string>();
        if (MessengerReaderSupport.JsonString(reference, "alt") is { Length: > 0 } alt)
            foreach (Match match in MarkdownLinks().Matches(alt))
            {
                var name = match.Groups["name"].Value.Trim();
                var url = match.Groups["url"].Value.Trim();
                if (name.Length > 0 && !names.Contains(name, StringComparer.Ordinal))
                    names.Add(name);
                // URLs are deduplicated against the caller's list, so it accumulates across
                // references and replies. A URL is kept even when its name trims to empty.
                if (!links.Contains(url, StringComparer.Ordinal))
                    links.Add(url);
            }
        // The name field is used only when alt yields no names.
        if (names.Count == 0
            && MessengerReaderSupport.JsonString(reference, "name") is { Length: > 0 } fallback)
            names.Add(fallback.Trim());
        // Only the first four distinct names are kept, so a to e gives " (a, b, c, d)". The
        // leading space joins the label to the previous word.
        return names.Count == 0 ? string.Empty : " (" + string.Join(", ", names.Take(4)) + ")";
    }

    /// <summary>
    /// Replacement for one U+E200…U+E201 token. Entity and product_entity tokens whose payload
    /// is a JSON array render as its second element (the name); all other kinds render nothing.
    /// </summary>
    private static string SpanText(string kind, string payload)
    {
        if ((kind == "entity" || kind == "product_entity")
            && payload.TrimStart().StartsWith('['))
        {
            // Malformed JSON renders as nothing rather than failing the reply.
            try
            {
                using var entity = JsonDocument.Parse(payload);
                if (entity.RootElement.ValueKind == JsonValueKind.Array
                    && entity.RootElement.GetArrayLength() >= 2
                    && entity.RootElement[1].ValueKind == JsonValueKind.String)
                {
                    var name = entity.RootElement[1].GetString();
                    if (name is { Length: > 0 })
                        return name;
                }
            }
            catch (JsonException)
            {
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Whitespace left by removed tokens: double spaces collapsed, space before punctuation
    /// dropped, whitespace at the line ends and edges removed.
    /// </summary>
    private static string Tidy(string text)
    {
        var lines = text.Split('\n');
        var sb = new StringBuilder(text.Length);
        for (var index = 0; index < lines.Length; index++)
        {
            if (index > 0)
                sb.Append('\n');
            // The lookbehind leaves leading indentation intact.
            var line = DoubleSpaces().Replace(lines[index], " ");
            // TrimEnd also strips '\r', so CRLF lines come out as LF.
            sb.Append(SpaceBeforePunctuation().Replace(line, "$1").TrimEnd());
        }
        return sb.ToString().Trim();
    }

    /// <summary>Citation token U+E200 <c>kind</c> U+E202 <c>payload</c> U+E201.</summary>
    [GeneratedRegex("\uE200(?<kind>[a-z_]{1,32})\uE202(?<payload>[^\uE201]{0,4000})\uE201")]
    private static partial Regex Spans();

    /// <summary>Legacy citation token 【n†source】.</summary>
    [GeneratedRegex(@"【[^】]{0,200}†[^】]{0,200}】")]
    private static partial Regex OldCitations();

    /// <summary>[site](url) markdown links inside a reference's alt.</summary>
    [GeneratedRegex(@"\[(?<name>[^\]]{1,200})\]\((?<url>https?://[^\s)]{1,2000})\)")]
    private static partial Regex MarkdownLinks();

    /// <summary>Space runs as left by removed tokens.</summary>
    [GeneratedRegex(@"(?<=\S) {2,}")]
    private static partial Regex DoubleSpaces();

    /// <summary>Space before punctuation as left by removed tokens (" ." -> ".").</summary>
    [GeneratedRegex(@" ([.,;:!?])")]
    private static partial Regex SpaceBeforePunctuation();
}
