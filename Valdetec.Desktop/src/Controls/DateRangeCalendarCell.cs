/*
 * A focusable cell that stands for a single day or a whole month or year as the inclusive span
 * Date..LastDate, carrying the text and state flags the calendar writes on each refresh. The
 * calendar tests it with Holds to place today, range caps and the keyboard cursor. To automation
 * it appears as a single control element with no children.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;

namespace Valdetec.Desktop.Controls;

/// <summary>
/// A single date cell. It names a day or a period and feeds <see cref="DateRangeCalendar"/>'s range machinery.
/// </summary>
public sealed class DateRangeCalendarCell : TemplatedControl
{
    public static readonly StyledProperty<DateTime> DateProperty =
        AvaloniaProperty.Register<DateRangeCalendarCell, DateTime>(nameof(Date));

    public static readonly StyledProperty<DateTime> LastDateProperty =
        AvaloniaProperty.Register<DateRangeCalendarCell, DateTime>(nameof(LastDate));

    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<DateRangeCalendarCell, string>(nameof(Text), string.Empty);

    public static readonly StyledProperty<DateRangeCellStates> StatesProperty =
        AvaloniaProperty.Register<DateRangeCalendarCell, DateRangeCellStates>(nameof(States));

    static DateRangeCalendarCell()
    {
        // Focusable by default, so the grid's tab stop and arrow-key focus can land on cells.
        FocusableProperty.OverrideDefaultValue<DateRangeCalendarCell>(true);
        AutomationProperties.AccessibilityViewProperty.OverrideDefaultValue<DateRangeCalendarCell>(AccessibilityView.Content);
    }

    public DateTime Date
    {
        get => GetValue(DateProperty);
        set => SetValue(DateProperty, value);
    }

    public DateTime LastDate
    {
        get => GetValue(LastDateProperty);
        set => SetValue(LastDateProperty, value);
    }

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public DateRangeCellStates States
    {
        get => GetValue(StatesProperty);
        set => SetValue(StatesProperty, value);
    }

    /// <summary>
    /// Raised when the cell is chosen.
    /// </summary>
    public event EventHandler? Invoked;

    /// <summary>
    /// Whether <see cref="Date"/>..<see cref="LastDate"/> covers <paramref name="moment"/>.
    /// </summary>
    public bool Holds(DateTime moment) => Date <= moment && LastDate >= moment;

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new DateRangeCalendarCellAutomationPeer(this);

    /// <summary>
    /// Reports no children, so the template's parts are not exposed; screen readers see the cell as
    /// one element carrying the name the calendar assigns.
    /// </summary>
    private sealed class DateRangeCalendarCellAutomationPeer(DateRangeCalendarCell owner) : ControlAutomationPeer(owner)
    {
        protected override IReadOnlyList<AutomationPeer> GetChildrenCore() => Array.Empty<AutomationPeer>();

        protected override bool IsContentElementCore() => false;

        protected override bool IsControlElementCore() => true;

        protected override string GetClassNameCore() => nameof(DateRangeCalendarCell);

        /// <summary>
        /// Keyboard focusability follows the cell's Focusable value.
        /// </summary>
        protected override bool IsKeyboardFocusableCore() => owner.Focusable;
    }
}
