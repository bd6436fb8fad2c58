/*
 * Presents one activity entry in a person's timeline, choosing icon and tint by kind and showing
 * the time of day in the current culture.
 */
using Valdetec.Core.Activity;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

public sealed class PersonHistoryEntryViewModel
{
    public PersonHistoryEntryViewModel(ActivityEntry entry) => Entry = entry;

    public ActivityEntry Entry { get; }
    public int Index => Entry.Index;
    public ActivityKind Kind => Entry.Event.Kind;
    public Symbol Icon => ActivityLooks.Icon(Kind);
    public CategoryTint Tint => ActivityLooks.Tint(Kind);
    public string TimeText => Entry.When.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// The headline prefers the entry text, then its detail, then its title.
    /// </summary>
    public string Headline => Entry.Text.Length > 0 ? Entry.Text : Entry.Detail.Length > 0 ? Entry.Detail : Entry.Title;
    public string Detail => Entry.Text.Length > 0 ? Entry.Detail : string.Empty;   // Without text the headline already shows the detail.
    public bool HasDetail => Detail.Length > 0;

    /// <summary>
    /// Blank parts are skipped, so an entry without detail reads as kind, headline and time.
    /// </summary>
    public string AutomationName => string.Join(", ",
        new[] { TimelineExporter.Kind(Entry.Event), Headline, Detail, TimeText }
            .Where(part => !string.IsNullOrWhiteSpace(part)));
}
