/*
 * Loads more history when the user scrolls near the bottom of PersonScroller: the scroll handler
 * queues at most one LoadMoreCommand run at background priority, and a new DataContext resets the
 * offset to the top.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Valdetec.Desktop.ViewModels;
using System;

namespace Valdetec.Desktop.Views;

public sealed partial class PersonHistoryPersonView : UserControl
{
    private bool _loadMoreQueued;

    public PersonHistoryPersonView()
    {
        InitializeComponent();
        PersonScroller.AddHandler(
            ScrollViewer.ScrollChangedEvent,
            OnScrollChanged,
            Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // A person scrolled down in earlier means nothing once that person is opened again.
        PersonScroller.Offset = default;
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (DataContext is not PersonHistoryViewModel person || !person.LoadMoreCommand.CanExecute(null))
        {
            return;
        }

        // Distance left below the viewport, e.g. extent 2000, viewport 500, offset 1300 gives 200,
        // under the 500 threshold, so a load is queued.
        var remaining = PersonScroller.Extent.Height - PersonScroller.Viewport.Height - PersonScroller.Offset.Y;
        if (remaining > Math.Max(PersonScroller.Viewport.Height, 240d) || _loadMoreQueued)
        {
            return;
        }

        _loadMoreQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _loadMoreQueued = false;
            // The post runs later, so it rechecks that the same person is still shown and the
            // command still allows it.
            if (ReferenceEquals(DataContext, person) && person.LoadMoreCommand.CanExecute(null))
            {
                person.LoadMoreCommand.Execute(null);
            }
        }, DispatcherPriority.Background);
    }
}
