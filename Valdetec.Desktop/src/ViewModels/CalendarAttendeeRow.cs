using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>One attendee line in the details pane.</summary>
public sealed record CalendarAttendeeRow(
    string Name,
    string Detail,
    string StatusText,
    Symbol StatusSymbol,
    bool IsAccepted,
    bool IsDeclined);
