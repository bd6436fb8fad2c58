/*
 * Preview text with an optional highlighted range, where Start of -1 means no match. Before, Match
 * and After split the text only when the range lies fully inside it; otherwise Before is the whole
 * text.
 */
namespace Valdetec.Core.Search;

/// A one-line preview with an optional match inside.
public readonly record struct SearchSnippet(string Text, int Start, int Length)
{
    public static SearchSnippet Plain(string text) => new(text ?? string.Empty, -1, 0);
    public static SearchSnippet None { get; } = new(string.Empty, -1, 0);
    public bool IsEmpty => string.IsNullOrEmpty(Text);
    public bool HasMatch => Start >= 0 && Length > 0 && Start + Length <= (Text?.Length ?? 0);
    public string Before => HasMatch ? Text![..Start] : Text ?? string.Empty;
    public string Match => HasMatch ? Text![Start..(Start + Length)] : string.Empty;
    public string After => HasMatch ? Text![(Start + Length)..] : string.Empty;
}
