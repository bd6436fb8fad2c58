using CommunityToolkit.Mvvm.ComponentModel;
using Valdetec.Core.Activity;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One line the type control offers: everything together, or one kind of activity.
/// </summary>
/// <remarks>
/// The count is kept as a number rather than as its sentence; <see cref="Text"/> and
/// <see cref="AutomationName"/> are built from it.
/// </remarks>
public sealed partial class ActivityKindChoice : ViewModelBase
{
    internal ActivityKindChoice(ActivityKind? kind)
    {
        Kind = kind;
        // A null kind is the "Everything" line. It gets its own title, glyph and the overview
        // accent.
        Title = kind is { } titled ? ActivityLooks.Title(titled) : "Everything";
        Icon = kind is { } drawn ? ActivityLooks.Icon(drawn) : Symbol.Apps;
        Tint = kind is { } tinted ? ActivityLooks.Tint(tinted) : CategoryPalette.Overview;
    }

    /// <summary>The kind this line selects, or <see langword="null"/> for everything.</summary>
    public ActivityKind? Kind { get; }

    /// <summary>The line as it reads: "Messages", "Everything".</summary>
    public string Title { get; }

    /// <summary>Its glyph.</summary>
    public Symbol Icon { get; }

    /// <summary>Its accent.</summary>
    public CategoryTint Tint { get; }

    /// <summary>The flag set this line selects.</summary>
    public ActivityKindSet Kinds => Kind is { } one ? ActivityKinds.Only(one) : ActivityKindSet.All;

    /// <summary>Whether this line is the current selection.</summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>How many entries of this kind the current filter counts.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Text), nameof(AutomationName))]
    public partial long Count { get; set; }

    /// <summary>Whether a backup holds this kind at all.</summary>
    /// <remarks>
    /// True until the kind's source reports that it could not be read and nothing was counted.
    /// </remarks>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutomationName))]
    public partial bool IsAvailable { get; set; } = true;

    /// <summary>A note on the line: why it is greyed out, that it is still being read, or what it leaves out.</summary>
    [ObservableProperty]
    public partial string? ToolTip { get; set; }

    /// <summary>The line with its count attached: "Messages · 30".</summary>
    public string Text => string.Create(System.Globalization.CultureInfo.CurrentCulture, $"{Title} · {Count:N0}");

    /// <summary>What the line is announced as: its text, or that the backup lacks it.</summary>
    public string AutomationName => !IsAvailable ? Title + ", not in this backup" : Text;

    /// <summary>
    /// Sets this line's count and, from its source's status in <paramref name="log"/>, whether
    /// the kind is available and what its tooltip says.
    /// </summary>
    internal void Apply(long count, ActivityLog log)
    {
        // Setting Count also raises change notices for Text and AutomationName.
        Count = count;
        // The Everything line, and a kind with no status in the log, are always available and
        // carry no tooltip.
        if (Kind is not { } kind || log.StatusOf(kind) is not { } status)
        {
            IsAvailable = true;
            ToolTip = null;
            return;
        }
        // This tests CountOf in the log, not the count passed in. A filter that hides every entry
        // of a kind therefore does not grey it out, and a source that failed after counting some
        // entries stays selectable.
        bool unreadable = status.State is ActivitySourceState.Unavailable or ActivitySourceState.Failed;
        IsAvailable = !unreadable || log.CountOf(kind) > 0;
        // Unavailable or Failed shows the source's problem text even when the line stays available.
        // Finished sources only get a note when some entries had no date.
        ToolTip = status.State switch
        {
            ActivitySourceState.Waiting or ActivitySourceState.Reading => status.Title + ": still being read.",
            ActivitySourceState.Unavailable or ActivitySourceState.Failed => status.Problem,
            _ => status.Undated > 0
                ? string.Create(System.Globalization.CultureInfo.CurrentCulture,
                    $"{status.Undated:N0} with no date are not listed: a list by day cannot place them.")
                : null,
        };
    }
}
