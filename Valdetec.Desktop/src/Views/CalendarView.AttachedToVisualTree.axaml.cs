/*
 * Routes an attach notification to ApplyAgendaAnchor, ignoring the sender and event arguments.
 */
using System;
using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

public sealed partial class CalendarView : UserControl
{
    private void OnAttachedToVisualTree(object? sender, EventArgs e) => ApplyAgendaAnchor();
}
