/*
 * Links an image viewer view model to its canvas. While attached, the control listens to the view
 * model's property changes and feeds the canvas size into it. It moves keyboard focus when the
 * viewer opens or closes, and turns Ctrl plus mouse wheel into zoom commands.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Valdetec.Desktop.ViewModels;
using System.ComponentModel;

namespace Valdetec.Desktop.Views;

public sealed partial class MessengerImageViewerView : UserControl
{
    private MessengerImageViewerViewModel? _viewer;

    public MessengerImageViewerView()
    {
        InitializeComponent();
        // Attach runs on both data-context change and tree attachment. Because it detaches first,
        // repeated calls leave only one subscription.
        DataContextChanged += (_, _) => Attach();
        AttachedToVisualTree += (_, _) => Attach();
        DetachedFromVisualTree += (_, _) => Detach();
        // Tunnel routing lets this handler see the wheel before descendants of the canvas can
        // handle it.
        ImageCanvas.AddHandler(InputElement.PointerWheelChangedEvent, OnWheel, RoutingStrategies.Tunnel);
        ImageCanvas.SizeChanged += (_, e) => _viewer?.UpdateViewport(e.NewSize);
    }

    private void Attach()
    {
        Detach();
        _viewer = DataContext as MessengerImageViewerViewModel;
        if (_viewer is not null)
        {
            _viewer.PropertyChanged += OnViewerChanged;
            // Pushes the current size once, since SizeChanged does not fire again just because the
            // view model changed.
            _viewer.UpdateViewport(ImageCanvas.Bounds.Size);
        }
    }

    private void Detach()
    {
        if (_viewer is not null)
        {
            _viewer.PropertyChanged -= OnViewerChanged;
            _viewer = null;
        }
    }

    private void OnViewerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MessengerImageViewerViewModel.IsOpen))
            return;

        // Posting runs the focus change on the UI thread after this property-change notification
        // has returned.
        Dispatcher.UIThread.Post(() =>
        {
            if (_viewer?.IsOpen == true)
                CloseImage.Focus();
            else
            {
                this.FindAncestorOfType<MessengerExpandedSurface>()?.Focus();
                // Both ancestors are tried in turn; if both exist, the later Focus call decides
                // where focus ends up.
                this.FindAncestorOfType<MessagesView>()?.Focus();
            }
        });
    }

    private void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        var viewer = _viewer;
        // Needs a loaded image, Ctrl held and a nonzero vertical delta; otherwise the event passes
        // on unhandled.
        if (viewer is not { HasImage: true } || !e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.Delta.Y == 0)
            return;

        if (e.Delta.Y > 0)
            viewer.ZoomInCommand.Execute(null);
        else
            viewer.ZoomOutCommand.Execute(null);
        e.Handled = true;
    }
}
