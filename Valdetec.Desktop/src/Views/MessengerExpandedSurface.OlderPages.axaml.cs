/*
 * Asks the current conversation for older events when the timeline is scrolled near its top,
 * keeping at most one request pending at background priority.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

public sealed partial class MessengerExpandedSurface : UserControl
{
    private void QueueOlderPageIfNearStart()
    {
        EnsureTimelineScroll();
        var phone = _phone;
        if (_olderLoadQueued || _timelineScroll is null ||
            phone?.CurrentConversation is null || !phone.LoadOlderEventsCommand.CanExecute(null))
            return;

        // Near the top means within 1.5 viewport heights or 400 pixels, whichever is larger; a
        // 200-pixel viewport gives 400.
        if (_timelineScroll.Offset.Y > Math.Max(_timelineScroll.Viewport.Height * 1.5, 400))
            return;

        _olderLoadQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _olderLoadQueued = false;
            // Checked again because the data context may change, or the command become
            // unavailable, before the posted action runs.
            if (!ReferenceEquals(DataContext, phone) || phone.CurrentConversation is null ||
                !phone.LoadOlderEventsCommand.CanExecute(null))
                return;
            phone.LoadOlderEventsCommand.Execute(null);
        }, DispatcherPriority.Background);
    }
}
