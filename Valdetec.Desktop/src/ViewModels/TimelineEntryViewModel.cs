// One row of the timeline view-model: a recorded event and what the timeline shows about it.

using Valdetec.Core.Activity;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One activity entry on the timeline: everything the view says about it - when, which kind, the
/// title, the text, and the detail.
/// </summary>
public sealed class TimelineEntryViewModel
{
    /// <summary>
    /// Nothing is cached. Every property below reads through Entry each time it is accessed.
    /// </summary>
    public TimelineEntryViewModel(ActivityEntry entry)
    {
        Entry = entry;
    }

    /// <summary>The event the timeline row stands for.</summary>
    public ActivityEntry Entry { get; }

    public int Index => Entry.Index;

    public ActivityKind Kind => Entry.Event.Kind;

    /// <summary>
    /// Icon and Tint are both derived from the event kind, so entries of one kind always look
    /// alike.
    /// </summary>
    public Symbol Icon => ActivityLooks.Icon(Entry.Event.Kind);

    public CategoryTint Tint => ActivityLooks.Tint(Entry.Event.Kind);

    /// <summary>The local time shown on the row.</summary>
    public string TimeText => Entry.When.ToString("t", System.Globalization.CultureInfo.CurrentCulture);

    public string Title => Entry.Title;

    public string Text => Entry.Text;

    /// <summary>
    /// False only for an empty string. Whitespace-only text still counts here, although
    /// AutomationName drops it.
    /// </summary>
    public bool HasText => Entry.Text.Length > 0;

    public string Detail => Entry.Detail;

    public bool HasDetail => Entry.Detail.Length > 0;

    /// <summary>Spoken once, in reading order: what kind of entry, what it says, when it happened.</summary>
    public string AutomationName => string.Join(", ", new[]
        {
            TimelineExporter.Kind(Entry.Event),
            Title,
            Text,
            Detail,
            TimeText,
        }
        .Where(part => !string.IsNullOrWhiteSpace(part)));
}
