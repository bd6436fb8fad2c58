using System;
using Avalonia.Controls;
using Avalonia.Threading;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

/// <summary>
/// Asks for the next page of the timeline when the reader scrolls to
/// within a screen (at least 240 pixels) of the bottom. The check is
/// queued at background priority, so a burst of scroll events asks
/// only once.
/// </summary>
public sealed partial class TimelineView : UserControl
{
    /// <summary>True while a queued page check is still waiting.</summary>
    private bool _loadMoreQueued;

    public TimelineView()
    {
        InitializeComponent();
        TimelineScroller.AddHandler(
            ScrollViewer.ScrollChangedEvent,
            OnScrollChanged,
            Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (DataContext is not TimelinePageViewModel page
            || !page.LoadMoreCommand.CanExecute(null))
            return;

        var remaining = TimelineScroller.Extent.Height
            - TimelineScroller.Viewport.Height
            - TimelineScroller.Offset.Y;
        // Extent 2000, viewport 500 and offset 1300 leave 200, inside the 500 limit, so a check is
        // queued.
        if (remaining > Math.Max(TimelineScroller.Viewport.Height, 240) || _loadMoreQueued)
            return;

        _loadMoreQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            // Cleared first, so a failing load still lets later scrolling ask again.
            _loadMoreQueued = false;
            // The page may have been swapped, or a load begun, while this waited, so both are
            // checked again.
            if (DataContext == page && page.LoadMoreCommand.CanExecute(null))
                page.LoadMoreCommand.Execute(null);
        }, DispatcherPriority.Background);
    }
}
