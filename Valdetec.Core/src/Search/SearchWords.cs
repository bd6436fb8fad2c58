/*
 * Parses a query into distinct words and quoted phrases and tests texts against them. The
 * constructor collapses whitespace, keeps the first of case-insensitive duplicates, records which
 * words are ASCII, and derives a digit string when the query looks like a phone number. Matches
 * needs every word somewhere, unless a number holds the digits, and Touches needs any one word.
 * Find and Mark locate the earliest phrase, falling back to plain words, and Mark builds a
 * one-line SearchSnippet around it.
 */
using System.Buffers;
using System.Globalization;
using System.Text;

namespace Valdetec.Core.Search;

public sealed class SearchWords
{
    public SearchWords(string? text, CultureInfo? culture = null)
    {
        _compare = (culture ?? CultureInfo.CurrentCulture).CompareInfo;
        // Splitting with a null separator splits on any whitespace, so tabs, newlines and space
        // runs become single spaces.
        Text = string.Join(' ', (text ?? string.Empty).Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries));

        // In "Ab" ab the quoted entry comes first, so it is kept and the later bare word is
        // dropped.
        var parsed = Parse(Text)
            .DistinctBy(part => part.Word, StringComparer.OrdinalIgnoreCase)
            .ToList();
        _words = [.. parsed.Select(part => part.Word)];
        _phrases = [.. parsed.Select(part => part.Quoted)];
        _asciiWords = [.. _words.Select(word => Ascii.IsValid(word.AsSpan()))];
        HasQuoteMarks = Text.AsSpan().ContainsAny(QuoteMarks);
        // Quote marks become spaces before the phone check, so a quoted "555 1234" still yields
        // 5551234.
        Digits = PhoneDigits(HasQuoteMarks ? WithoutQuoteMarks(Text) : Text);
    }

    public string Text { get; }
    public IReadOnlyList<string> Words => _words;
    public bool HasPhrases => _phrases.Contains(true);
    public bool HasQuoteMarks { get; }
    public bool IsPhrase(int index) => _phrases[index];
    public string? Digits { get; }

    public bool IsSearchable => HasQuoteMarks
        ? _words.Length > 0 && SearchText.IsSearchable(string.Join(' ', _words))
        : SearchText.IsSearchable(Text);

    public bool Matches(params ReadOnlySpan<string> texts) => Matches(texts, default);

    public bool Matches(ReadOnlySpan<string> texts, ReadOnlySpan<string> numbers)
    {
        if (_words.Length == 0) return false;
        // A phone-like query matches once any number's digits contain its digits: query 555-12
        // against (555) 1234 finds 55512 inside 5551234.
        if (Digits is { } digits)
        {
            foreach (var number in numbers)
                if (number is not null && DigitsOf(number).Contains(digits, StringComparison.Ordinal)) return true;
        }
        // Otherwise each word must appear in at least one text or number, and one missing word
        // rejects.
        for (var index = 0; index < _words.Length; index++)
        {
            if (!AnyContains(texts, index) && !AnyContains(numbers, index)) return false;
        }
        return true;
    }

    public bool Touches(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        for (var index = 0; index < _words.Length; index++)
            if (Contains(text, index)) return true;
        return false;
    }

    public SearchSnippet Mark(string? text, int context = 48)
    {
        var body = OneLine(text);
        if (body.Length == 0) return SearchSnippet.None;
        var (start, length) = Find(body);
        // With no match, the preview is the start of the body, cut at context*3 chars with an
        // ellipsis.
        if (start < 0)
            return body.Length > context * 3
                ? SearchSnippet.Plain(string.Concat(body.AsSpan(0, SafeBoundary(body, context * 3)), "…"))
                : SearchSnippet.Plain(body);
        // The window starts context chars before the match, pulled back up to 12 chars to a word
        // start, and ends context*2 chars after it. Start is then shifted by the leading ellipsis.
        var first = start <= context ? 0 : SafeBoundary(body, WordStart(body, start - context));
        var last = SafeBoundary(body, Math.Min(body.Length, start + length + context * 2));
        var lead = first > 0 ? "…" : string.Empty;
        var tail = last < body.Length ? "…" : string.Empty;
        return new(string.Concat(lead, body.AsSpan(first, last - first), tail), lead.Length + start - first, length);
    }

    public (int Start, int Length) Find(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Plain words count only when no quoted phrase occurs; within the chosen kind the earliest
        // hit wins.
        var phrase = FindFirst(text, phrases: true);
        return phrase.Start < 0 ? FindFirst(text, phrases: false) : phrase;
    }

    private (int Start, int Length) FindFirst(string text, bool phrases)
    {
        var start = -1;
        var length = 0;
        for (var index = 0; index < _words.Length; index++)
        {
            if (_phrases[index] != phrases) continue;
            // The matched length comes from the comparer and can differ from the word's length
            // when marks or width are ignored.
            var hit = _compare.IndexOf(text.AsSpan(), _words[index].AsSpan(), Loose, out var at);
            if (hit >= 0 && (start < 0 || hit < start)) { start = hit; length = at; }
        }
        return (start, length);
    }

    public static string DigitsOf(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var chars = new StringBuilder(value.Length);
        foreach (var c in value)
            if (char.IsAsciiDigit(c)) chars.Append(c);
        return chars.ToString();
    }

    internal static string OneLine(string? text)
    {
        // Collapses each whitespace run, newlines included, to one space and trims the ends; null
        // or blank gives empty.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var result = new StringBuilder(text.Length);
        var pendingSpace = false;
        foreach (var character in text.AsSpan().Trim())
        {
            if (char.IsWhiteSpace(character)) { pendingSpace = true; continue; }
            if (pendingSpace) { result.Append(' '); pendingSpace = false; }
            result.Append(character);
        }
        return result.ToString();
    }

    private bool AnyContains(ReadOnlySpan<string> texts, int word)
    {
        foreach (var text in texts)
            if (!string.IsNullOrEmpty(text) && Contains(text, word)) return true;
        return false;
    }

    private bool Contains(string text, int word)
    {
        if (ContainsAsWritten(text, word)) return true;
        // A phrase with inner spaces also matches text that differs only by extra or non-space
        // whitespace, by retrying on a collapsed copy.
        return _phrases[word] && _words[word].Contains(' ') && HasLooseSpacing(text) && ContainsAsWritten(OneLine(text), word);
    }

    /// <summary>
    /// The ordinal check runs first; the culture-aware loose comparison is tried only when the word
    /// or the text has a non-ASCII char.
    /// </summary>
    private bool ContainsAsWritten(string text, int word) =>
        text.Contains(_words[word], StringComparison.OrdinalIgnoreCase)
        || (!_asciiWords[word] || !Ascii.IsValid(text.AsSpan()))
            && _compare.IndexOf(text, _words[word], Loose) >= 0;

    private static bool HasLooseSpacing(string text)
    {
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (!char.IsWhiteSpace(character)) continue;
            // True for any whitespace other than a plain space, or for two whitespace chars in a
            // row.
            if (character != ' ' || index + 1 < text.Length && char.IsWhiteSpace(text[index + 1])) return true;
        }
        return false;
    }

    /// <summary>
    /// Text between a pair of quote marks becomes one trimmed, quoted entry, and empty pairs are
    /// skipped. An unpaired mark is stepped over, and other runs end at a space or quote mark, so
    /// ab"c d"e gives ab, c d (quoted) and e.
    /// </summary>
    private static List<(string Word, bool Quoted)> Parse(string text)
    {
        var result = new List<(string Word, bool Quoted)>();
        var index = 0;
        while (index < text.Length)
        {
            var character = text[index];
            if (QuoteMarks.Contains(character))
            {
                var close = text.AsSpan(index + 1).IndexOfAny(QuoteMarks);
                if (close >= 0)
                {
                    var value = text.Substring(index + 1, close).Trim();
                    if (value.Length > 0) result.Add((value, true));
                    index += close + 2;
                }
                else
                    index++;
            }
            else if (character == ' ')
                index++;
            else
            {
                var start = index;
                while (index < text.Length && text[index] != ' ' && !QuoteMarks.Contains(text[index])) index++;
                result.Add((text[start..index], false));
            }
        }
        return result;
    }

    private static string WithoutQuoteMarks(string text)
    {
        var value = new StringBuilder(text.Length);
        foreach (var character in text)
            value.Append(QuoteMarks.Contains(character) ? ' ' : character);
        return value.ToString().Trim();
    }

    /// <summary>
    /// Returns digits only when the text holds nothing but digits and these separators and has at
    /// least three digits. For example, +1 (555) gives 1555, while 12 and a1234 give null.
    /// </summary>
    private static string? PhoneDigits(string text)
    {
        var digits = 0;
        foreach (var character in text)
        {
            if (char.IsAsciiDigit(character)) digits++;
            else if (character is not (' ' or '(' or ')' or '+' or '-' or '.' or '/')) return null;
        }
        return digits >= LeastPhoneDigits ? DigitsOf(text) : null;
    }

    private const CompareOptions Loose = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;
    private const int LeastPhoneDigits = 3;
    private static readonly SearchValues<char> QuoteMarks = SearchValues.Create("\"“”„");
    private readonly string[] _words;
    private readonly bool[] _asciiWords;
    private readonly bool[] _phrases;
    private readonly CompareInfo _compare;

    /// <summary>
    /// Looks back at most 12 chars for whitespace and returns the index just after it, or the index
    /// unchanged when none is found.
    /// </summary>
    private static int WordStart(string text, int index)
    {
        for (int floor = Math.Max(0, index - 12), at = index; at > floor; at--)
            if (char.IsWhiteSpace(text[at - 1])) return at;
        return index;
    }
    private static int SafeBoundary(string value, int index) => index > 0 && index < value.Length && char.IsLowSurrogate(value[index]) ? index - 1 : index;
}
