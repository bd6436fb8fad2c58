/*
 * Adds mouse and keyboard selection to a messenger surface. Tunnel handlers run before child
 * controls. For a click, they walk the visual chain from the clicked element upward to find a
 * conversation row or event card through its data context. The result is passed to the workspace's
 * selection methods. While the image viewer is open, selection input is ignored and Escape only
 * closes the viewer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Valdetec.Desktop.ViewModels;
using System.Linq;

namespace Valdetec.Desktop.Views;

internal static class MessengerSelectionInput
{
    public static void Attach(UserControl surface)
    {
        // The surface must be focusable so the later surface.Focus() calls let it receive KeyDown.
        surface.Focusable = true;
        surface.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel);
        surface.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    private static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not UserControl surface
            || surface.DataContext is not MessengerPhoneViewModel workspace)
        {
            return;
        }

        var point = e.GetCurrentPoint(surface);
        // Presses while the viewer is open are left for the viewer to handle.
        if (workspace.ImageViewer.IsOpen)
            return;
        var primaryOrSecondary = point.Properties.IsLeftButtonPressed || point.Properties.IsRightButtonPressed;
        if (!primaryOrSecondary)
            return;

        var control = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        var context = point.Properties.IsRightButtonPressed;
        // A plain left click outside selection mode falls through to normal handling. A right
        // click, Ctrl, Shift or active selection mode starts selecting.
        if (!workspace.IsSelectionMode && !context && !control && !shift)
            return;

        var visual = e.Source as Visual;
        var visuals = visual?.GetSelfAndVisualAncestors() ?? [];
        // Data contexts run from the clicked visual up to the root, so the innermost matching view
        // model wins. Conversations are checked before events.
        var roots = visuals
            .Select(static visual => visual.DataContext)
            .ToArray();
        var conversation = roots
            .OfType<MessengerConversationRowViewModel>()
            .FirstOrDefault();
        if (conversation is not null)
        {
            // A right click counts as an additive press. For example, a right click with no
            // modifiers calls SelectConversation(row, true, false).
            workspace.SelectConversation(conversation, control || context, shift);
            surface.Focus();
            e.Handled = true;
            return;
        }

        var eventCard = roots
            .OfType<MessengerEventViewModel>()
            .FirstOrDefault();
        if (eventCard is not null)
        {
            workspace.SelectEvent(eventCard, control || context, shift);
            surface.Focus();
            e.Handled = true;
        }
    }

    private static void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not UserControl surface
            || surface.DataContext is not MessengerPhoneViewModel workspace)
        {
            return;
        }

        if (workspace.ImageViewer.IsOpen)
        {
            if (e.Key == Key.Escape)
            {
                workspace.ImageViewer.CloseCommand.Execute(null);
                surface.Focus();
                e.Handled = true;
            }

            return;
        }

        // Keys pressed inside a text box, including Ctrl+A, are left to that text box.
        if (e.Source is Visual source && source.GetSelfAndVisualAncestors().OfType<TextBox>().Any())
            return;

        if (e.Key == Key.A && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            workspace.SelectAllCurrentFilter();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && workspace.HasSelection)
        {
            workspace.ClearSelection();
            e.Handled = true;
        }
    }
}
