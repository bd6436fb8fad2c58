/*
 * Decides whether a short term is searchable and builds a bracketed preview around a
 * case-insensitive match. A rune in one of the code point ranges of IsUnsegmentedScript makes even
 * a single-rune term searchable, while other single characters are not.
 */
using System.Text;

namespace Valdetec.Core.Search;

public static class SearchText
{
    public static bool NeedsSubstringScan(string term)
    {
        if (string.IsNullOrWhiteSpace(term)) return false;
        var count = 0;
        var unsegmented = false;
        foreach (var rune in term.Trim().EnumerateRunes())
        {
            count++;
            unsegmented |= IsUnsegmentedScript(rune);
        }
        // Only terms of one or two runes that include such a rune need the scan: a two-rune term
        // with one listed rune gives true, a three-rune term false.
        return unsegmented && count < 3;
    }

    public static bool IsSearchable(string term)
    {
        if (string.IsNullOrWhiteSpace(term)) return false;
        var trimmed = term.Trim();
        if (trimmed.Length >= 2) return true;
        return Rune.TryGetRuneAt(trimmed, 0, out var first) && IsUnsegmentedScript(first);
    }

    public static string Snippet(string body, string needle, int context = 24)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(needle);
        var hit = body.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
        // With no hit or an empty needle, the body is cut at context*2 chars plus an ellipsis,
        // which is 48 with the default of 24.
        if (hit < 0 || needle.Length == 0)
            return body.Length > context * 2 ? string.Concat(body.AsSpan(0, SafeBoundary(body, context * 2)), "…") : body;
        var start = SafeBoundary(body, Math.Max(0, hit - context));
        var end = SafeBoundary(body, Math.Min(body.Length, hit + needle.Length + context));
        var snippet = new StringBuilder(end - start + 4);
        if (start > 0) snippet.Append('…');
        // The hit is wrapped in square brackets, with up to context chars on each side and an
        // ellipsis wherever the body was cut.
        snippet.Append(body, start, hit - start).Append('[').Append(body, hit, needle.Length).Append(']')
            .Append(body, hit + needle.Length, end - hit - needle.Length);
        if (end < body.Length) snippet.Append('…');
        return snippet.ToString();
    }

    private static int SafeBoundary(string value, int index)
    {
        // Steps back one char when index would split a surrogate pair, so a cut never leaves half
        // a rune.
        return index > 0 && index < value.Length && char.IsLowSurrogate(value[index]) ? index - 1 : index;
    }

    private static bool IsUnsegmentedScript(Rune rune) =>
        rune.Value is
            >= 0x1100 and <= 0x11FF or
            >= 0x3040 and <= 0x30FF or
            >= 0x3130 and <= 0x318F or
            >= 0x31F0 and <= 0x31FF or
            >= 0x3400 and <= 0x4DBF or
            >= 0x4E00 and <= 0x9FFF or
            >= 0xA960 and <= 0xA97F or
            >= 0xAC00 and <= 0xD7AF or
            >= 0xD7B0 and <= 0xD7FF or
            >= 0x0E00 and <= 0x0EFF or
            >= 0x1000 and <= 0x109F or
            >= 0x1780 and <= 0x17FF or
            >= 0x20000 and <= 0x323AF or
            >= 0xF900 and <= 0xFAFF or
            >= 0xFF65 and <= 0xFF9F;
}
