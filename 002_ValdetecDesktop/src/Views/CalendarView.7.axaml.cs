using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using CommunityToolkit.Mvvm.Messaging;
using Valdetec.Desktop.ViewModels.Messages;

namespace Valdetec.Desktop.Views;

public sealed partial class CalendarView : UserControl
{
  public CalendarView()
  {
    InitializeComponent();

    // Bubble routing catches keys from any child, but keys a child already marked handled never
    // arrive here.
    AddHandler(
      TopLevel.KeyDownEvent,
      OnKeyDown,
      Avalonia.Interactivity.RoutingStrategies.Bubble);
  }

  private void OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
  {
    var focusManager = TopLevel.GetTopLevel(this)?.FocusManager;
    System.Diagnostics.Debug.WriteLine(
      $"[CalendarView.OnKeyDown] key={e.Key}, handled={e.Handled}, focused={focusManager?.GetFocusedElement()?.GetType().Name}");
    var focused = focusManager?.GetFocusedElement() as Control;
    // Inside an event chip the shortcuts are skipped and the key stays unhandled.
    if (focused != null && FindParent<CalendarEventChip>(focused) != null)
    {
      return;
    }

    switch (e.Key)
    {
      case Avalonia.Input.Key.D:
        WeakReferenceMessenger.Default.Send(new CalendarViewModeChanged(CalendarViewMode.Day));
        e.Handled = true;
        break;
      case Avalonia.Input.Key.W:
        WeakReferenceMessenger.Default.Send(new CalendarViewModeChanged(CalendarViewMode.Week));
        e.Handled = true;
        break;
      case Avalonia.Input.Key.M:
        WeakReferenceMessenger.Default.Send(new CalendarViewModeChanged(CalendarViewMode.Month));
        e.Handled = true;
        break;
      case Avalonia.Input.Key.T:
        if (DataContext is ViewModels.CalendarPageViewModel vm)
        {
          vm.Today();
        }
        // T is consumed even when no page view model is set.
        e.Handled = true;
        break;
    }
  }

  /// <summary>
  /// Starts at the control's parent and returns the nearest match, or null once a parent is missing
  /// or not a Control.
  /// </summary>
  private static T? FindParent<T>(Control control) where T : Control
  {
    var current = control.Parent as Control;
    while (current != null)
    {
      if (current is T match)
        return match;
      current = current.Parent as Control;
    }

    return null;
  }
}
