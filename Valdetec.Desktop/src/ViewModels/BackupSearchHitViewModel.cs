namespace Valdetec.Desktop.ViewModels;

using Valdetec.Core.Search;
using Valdetec.Desktop.Services;

/// <summary>
/// One row of the backup-wide search's grouped results, ready for the row template to bind: the hit's
/// own wording, with the highlights split out into the runs around them.
/// </summary>
public sealed class BackupSearchHitViewModel
{
    /// <summary>Wraps the hit the search page put into the list.</summary>
    /// <param name="hit">What the row is for.</param>
    public BackupSearchHitViewModel(BackupSearchHit hit) => Hit = hit;

    /// <summary>The hit this row is for.</summary>
    public BackupSearchHit Hit
    {
        // Hit is the only state and never changes, so every other property is read through it and
        // none raises change notifications. AutomationName drops blank parts: title "Photos",
        // empty detail, snippet "beach trip" and no date read as "Photos, beach trip". A
        // whitespace-only detail still shows, since HasDetail tests only length.
        get;
    }

    /// <summary>The title up to its highlight.</summary>
    public string TitleBefore => Hit.Title.Before;

    /// <summary>The title's highlighted part.</summary>
    public string TitleMatch => Hit.Title.Match;

    /// <summary>The title after its highlight.</summary>
    public string TitleAfter => Hit.Title.After;

    /// <summary>
    /// The detail line, unhighlighted.
    /// </summary>
    public string Detail => Hit.Detail;

    /// <summary>Whether there is a detail line to show.</summary>
    public bool HasDetail => Hit.Detail.Length > 0;

    /// <summary>The snippet up to its highlight.</summary>
    public string SnippetBefore => Hit.Snippet.Before;

    /// <summary>The snippet's highlighted part.</summary>
    public string SnippetMatch => Hit.Snippet.Match;

    /// <summary>The snippet after its highlight.</summary>
    public string SnippetAfter => Hit.Snippet.After;

    /// <summary>Whether there is a snippet to show.</summary>
    public bool HasSnippet => !Hit.Snippet.IsEmpty;

    /// <summary>
    /// The hit's date, formatted; empty for a hit with none.
    /// </summary>
    public string DateText => Hit.When is { } when ? SizeFormat.DateTime(when) : string.Empty;

    /// <summary>What a screen reader says the row is: its non-blank parts in reading order.</summary>
    public string AutomationName => string.Join(", ", new[] { Hit.Title.Text, Hit.Detail, Hit.Snippet.Text, DateText }.Where(part => !string.IsNullOrWhiteSpace(part)));
}
