/*
 * Finds a control's nearest ancestor of a requested type by walking up its parents, returning null
 * if none matches.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using CommunityToolkit.Mvvm.Messaging;

namespace Valdetec.Desktop.Views;

public sealed partial class CalendarView : UserControl
{

  private static T? FindParent<T>(Control control) where T : Control
  {
    // Starts at the parent, so the control itself is never returned; a non-Control parent ends the
    // walk.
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
