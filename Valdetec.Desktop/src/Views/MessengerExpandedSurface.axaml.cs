/*
 * Drives the expanded messenger view, which has a conversation list, an event timeline and an
 * optional hierarchy pane, all bound to a MessengerPhoneViewModel taken from DataContext. Theme
 * brushes from the view model are written into this control's resources. Container events on both
 * lists realize a row only while a container shows it. The timeline follows the newest event while
 * a pin flag is set: a backward user scroll clears the flag and reaching the bottom sets it again.
 * When older events are prepended, the topmost visible row is recorded and put back at the same
 * screen position, and the conversation list queues its next page when the user nears its end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.ComponentModel;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Valdetec.Desktop.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valdetec.Desktop.Views;

public sealed partial class MessengerExpandedSurface : UserControl
{
    /// <summary>
    /// Width below which the hierarchy pane becomes a button and the list column narrows to 260. A
    /// width of 0, which means not yet measured, counts as wide.
    /// </summary>
    private const double CompactHierarchyBreakpoint = 880;
    private MessengerPhoneViewModel? _phone;
    private ScrollViewer? _conversationScroll;
    private ScrollViewer? _timelineScroll;
    /// <summary>
    /// Id of the conversation the pin belongs to. A queued scroll is dropped if the current
    /// conversation's id differs by the time it runs.
    /// </summary>
    private string? _followConversationId;
    /// <summary>
    /// True while the timeline should stay at its newest event. Following a conversation or
    /// reaching the bottom sets it; a backward user scroll or a jump request clears it.
    /// </summary>
    private bool _pinToNewest;
    /// <summary>
    /// These flags coalesce repeated requests into one pending dispatcher post each.
    /// </summary>
    private bool _scrollQueued;
    /// <summary>
    /// Set around offset changes made by this class, so OnTimelineScrollChanged ignores the events
    /// they raise instead of treating them as user gestures.
    /// </summary>
    private bool _programmaticScroll;
    private bool _conversationLoadQueued;
    private bool _olderLoadQueued;
    /// <summary>
    /// Captured in OnOlderEventsInserting and consumed in OnOlderEventsInserted. _anchorTop is the
    /// row's top relative to the timeline ScrollViewer.
    /// </summary>
    private MessengerEventViewModel? _anchorRow;
    private double _anchorTop;
    private bool _anchorWasPinned;
    /// <summary>
    /// Maps each prepared container to the row it currently realizes, so clearing, recycling or
    /// detaching unrealizes exactly that row.
    /// </summary>
    private readonly Dictionary<Control, MessengerEventViewModel> _realizedEvents = new();
    private readonly Dictionary<Control, MessengerConversationRowViewModel>
        _realizedConversations = new();

    // Replaces the Fluent scroll bar brushes with a transparent track and a thumb that follows the
    // phone theme; the resources are re-applied whenever the theme changes (divider brush belongs to
    // the theme as well).
    private void ApplySurfaceResources()
    {
        var resources = Resources;
        var transparent = Brushes.Transparent;
        var phone = _phone;
        // With no view model nothing is written, so the resources keep whatever values they
        // already hold.
        if (phone is null) return;
        // The thumb is black on light surfaces and white on dark ones at alpha 0x66 (about 40%).
        // Hover and pressed states use 0xA0 (about 63%).
        var thumb = phone.IsLightSurface
            ? Color.FromArgb(0x66, 0x00, 0x00, 0x00)
            : Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF);
        var thumbHover = phone.IsLightSurface
            ? Color.FromArgb(0xA0, 0x00, 0x00, 0x00)
            : Color.FromArgb(0xA0, 0xFF, 0xFF, 0xFF);
        resources["MessengerDividerBrush"] = phone.DividerBrush;
        resources["HoverOverlay"] = phone.SelectedRowBrush;
        resources["PressedOverlay"] = phone.SelectedRowBrush;
        resources["ScrollBarSize"] = 18.0;
        foreach (var key in new[]
        {
            "ScrollBarBackground", "ScrollBarBackgroundPointerOver", "ScrollBarTrackFill",
            "ScrollBarTrackFillPointerOver", "ScrollBarTrackStroke", "ScrollBarTrackStrokePointerOver",
            "ScrollBarButtonBackground", "ScrollBarButtonBackgroundPointerOver",
            "ScrollBarButtonBackgroundPressed", "ScrollBarButtonBorderBrush",
            "ScrollBarButtonBorderBrushPointerOver", "ScrollBarButtonBorderBrushPressed"
        })
        {
            resources[key] = transparent;
        }

        resources["ScrollBarThumbBackgroundColor"] = thumb;
        // New brushes are created on each call, so a theme change replaces the resource value
        // rather than altering a brush already in use.
        resources["ScrollBarPanningThumbBackground"] = new SolidColorBrush(thumb);
        resources["ScrollBarThumbFillPointerOver"] = new SolidColorBrush(thumbHover);
        resources["ScrollBarThumbFillPressed"] = new SolidColorBrush(thumbHover);
        resources["ScrollBarButtonArrowForeground"] = phone.SecondaryTextBrush;
        resources["ScrollBarButtonArrowForegroundPointerOver"] = phone.PrimaryTextBrush;
        resources["ScrollBarButtonArrowForegroundPressed"] = phone.PrimaryTextBrush;

        // Toggle buttons and text boxes on this surface follow the phone theme as well.
        resources["ToggleButtonBackground"] = transparent;
        resources["ToggleButtonBackgroundPointerOver"] = phone.SelectedRowBrush;
        resources["ToggleButtonBackgroundPressed"] = phone.SelectedRowBrush;
        resources["ToggleButtonForeground"] = phone.PrimaryTextBrush;
        resources["ToggleButtonForegroundPointerOver"] = phone.PrimaryTextBrush;
        resources["ToggleButtonForegroundPressed"] = phone.PrimaryTextBrush;
        resources["ToggleButtonBorderBrush"] = phone.DividerBrush;
        resources["ToggleButtonBorderBrushPointerOver"] = phone.DividerBrush;
        resources["ToggleButtonBorderBrushPressed"] = phone.DividerBrush;
        foreach (var state in new[] { "Checked", "CheckedPointerOver", "CheckedPressed" })
        {
            resources["ToggleButtonBackground" + state] = phone.AccentBrush;
            resources["ToggleButtonBorderBrush" + state] = phone.AccentBrush;
            resources["ToggleButtonForeground" + state] = phone.AccentForegroundBrush;
        }

        foreach (var state in new[] { "", "PointerOver", "Focused" })
        {
            resources["TextControlBackground" + state] = phone.SelectedRowBrush;
            resources["TextControlForeground" + state] = phone.PrimaryTextBrush;
            resources["TextControlPlaceholderForeground" + state] = phone.SecondaryTextBrush;
        }

        resources["TextControlBorderBrush"] = phone.DividerBrush;
        resources["TextControlBorderBrushPointerOver"] = phone.DividerBrush;
        resources["TextControlBorderBrushFocused"] = phone.AccentBrush;
        resources["TextControlButtonForeground"] = phone.SecondaryTextBrush;
        resources["TextControlButtonForegroundPointerOver"] = phone.PrimaryTextBrush;
    }

    public MessengerExpandedSurface()
    {
        InitializeComponent();
        MessengerSelectionInput.Attach(this);
        TimelineList.ContainerPrepared += OnTimelineContainerPrepared;
        TimelineList.ContainerClearing += OnTimelineContainerClearing;
        ConversationList.ContainerPrepared += OnConversationContainerPrepared;
        ConversationList.ContainerClearing += OnConversationContainerClearing;
        // Added as a bubbling routed handler on the list, so ScrollChanged raised by the list's
        // inner ScrollViewer reaches this class without a direct subscription.
        ConversationList.AddHandler(
            ScrollViewer.ScrollChangedEvent,
            OnConversationScrollChanged,
            RoutingStrategies.Bubble);
        DataContextChanged += (_, _) => AttachDataContext();
        SizeChanged += (_, _) => UpdateResponsiveLayout();
        // Once attached, the templates exist and the inner ScrollViewers can be found. This
        // handler binds the view model, sets the layout, hooks both viewers, and may queue another
        // conversation page and the initial scroll to the newest event.
        AttachedToVisualTree += (_, _) =>
        {
            AttachDataContext();
            UpdateResponsiveLayout();
            EnsureConversationScroll();
            EnsureTimelineScroll();
            QueueConversationPageIfNearEnd();
            QueueScrollToNewest();
        };
        // Detach sets _phone to null, so a later reattach runs AttachDataContext in full and
        // subscribes again.
        DetachedFromVisualTree += (_, _) => Detach();
    }

    private void AttachDataContext()
    {
        // Returns early when the same instance is already attached, or when both values are null,
        // so handlers are never subscribed twice.
        if (ReferenceEquals(_phone, DataContext as MessengerPhoneViewModel)) return;
        DetachPhone();
        _phone = DataContext as MessengerPhoneViewModel;
        // A missing or non-phone DataContext clears the follow state. UpdateResponsiveLayout then
        // hides all hierarchy UI because HasHierarchy reads as false.
        if (_phone is null) {
            _followConversationId = null;
            _pinToNewest = false;
            UpdateResponsiveLayout();
            return;
        }

        _phone.PropertyChanged += OnPhonePropertyChanged;
        _phone.OlderEventsInserting += OnOlderEventsInserting;
        _phone.OlderEventsInserted += OnOlderEventsInserted;
        _phone.ScrollToEventRequested += OnScrollToEventRequested;
        ApplySurfaceResources();
        // Following the current conversation sets the pin and queues a scroll to its newest event.
        FollowConversation(_phone.CurrentConversation);
        UpdateResponsiveLayout();
    }

    private void DetachPhone()
    {
        if (_phone is null) return;
        _phone.PropertyChanged -= OnPhonePropertyChanged;
        _phone.OlderEventsInserting -= OnOlderEventsInserting;
        _phone.OlderEventsInserted -= OnOlderEventsInserted;
        _phone.ScrollToEventRequested -= OnScrollToEventRequested;
    }

    // Each container remembers the row it shows, so a recycled container unrealizes its previous row
    // before realizing the new one.
    private void OnTimelineContainerPrepared(object? sender, ContainerPreparedEventArgs e)
    {
        if (_realizedEvents.Remove(e.Container, out var previous))
            previous.Unrealize();
        // DataContext is tried first, with ItemFromContainer as the fallback. A container whose
        // item is not an event row stays untracked.
        var item = (e.Container.DataContext ?? TimelineList.ItemFromContainer(e.Container))
            as MessengerEventViewModel;
        if (item is null) return;
        _realizedEvents[e.Container] = item;
        item.Realize();
    }

    private void OnTimelineContainerClearing(object? sender, ContainerClearingEventArgs e)
    {
        if (_realizedEvents.Remove(e.Container, out var item)) item.Unrealize();
    }

    private void OnConversationContainerPrepared(object? sender, ContainerPreparedEventArgs e)
    {
        if (_realizedConversations.Remove(e.Container, out var previous)) previous.Unrealize();
        var item = (e.Container.DataContext
                ?? ConversationList.ItemFromContainer(e.Container))
            as MessengerConversationRowViewModel;
        if (item is null) return;
        _realizedConversations[e.Container] = item;
        item.Realize();
    }

    private void OnConversationContainerClearing(
        object? sender,
        ContainerClearingEventArgs e)
    {
        if (_realizedConversations.Remove(e.Container, out var item)) item.Unrealize();
    }

    private void Detach()
    {
        // Rows are unrealized before the maps are cleared; otherwise the references would be lost
        // with the rows still realized.
        foreach (var item in _realizedEvents.Values) item.Unrealize();
        foreach (var item in _realizedConversations.Values) item.Unrealize();
        _realizedEvents.Clear();
        _realizedConversations.Clear();
        DetachPhone();
        _phone = null;
        _conversationScroll = null;
        // Only the timeline viewer has a direct ScrollChanged subscription. The conversation
        // viewer is reached through the routed handler on the list, which is not removed here.
        if (_timelineScroll is not null) _timelineScroll.ScrollChanged -= OnTimelineScrollChanged;
        _timelineScroll = null;
    }

    private void OnPhonePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A DividerBrush change is treated as a theme change: every surface resource is reapplied
        // and no other property check runs.
        if (e.PropertyName == nameof(MessengerPhoneViewModel.DividerBrush))
        {
            ApplySurfaceResources();
            return;
        }

        if (e.PropertyName == nameof(MessengerPhoneViewModel.HasHierarchy)) UpdateResponsiveLayout();
        if (e.PropertyName == nameof(MessengerPhoneViewModel.CurrentConversation))
        {
            FollowConversation(_phone?.CurrentConversation);
            return;
        }

        if (e.PropertyName is nameof(MessengerPhoneViewModel.IsConversationPageLoading)
            or nameof(MessengerPhoneViewModel.HasMoreConversations))
        {
            // When a page load finishes, or HasMoreConversations changes, the distance to the end
            // is checked again. A list that still has about a viewport or less below can then
            // request another page.
            if (_phone is { IsConversationPageLoading: false }) QueueConversationPageIfNearEnd();
            return;
        }

        // When the timeline finishes loading while pinned, new rows change the extent, so the view
        // scrolls to the newest event again.
        if (e.PropertyName == nameof(MessengerPhoneViewModel.IsTimelineLoading)
            && _phone is { IsTimelineLoading: false }
            && _pinToNewest)
        {
            QueueScrollToNewest();
        }
    }

    private void UpdateResponsiveLayout()
    {
        var hasHierarchy = _phone?.HasHierarchy == true;
        // At width 700 the layout is compact: the pane hides, the button shows and the columns are
        // "0,260,1,*". At width 1000 the pane sits in the Auto column and the list is 330 wide.
        var compactHierarchy = Bounds.Width > 0 && Bounds.Width < CompactHierarchyBreakpoint;
        HierarchyPane.IsVisible = hasHierarchy && !compactHierarchy;
        CompactHierarchyButton.IsVisible = hasHierarchy && compactHierarchy;
        WorkspaceGrid.ColumnDefinitions = compactHierarchy
            ? new ColumnDefinitions("0,260,1,*")
            : new ColumnDefinitions("Auto,330,1,*");
    }

    private void FollowConversation(MessengerConversationRowViewModel? conversation)
    {
        // A null conversation clears the id and turns pinning off, so any scroll already queued
        // does nothing when it runs.
        _followConversationId = conversation?.Id;
        _pinToNewest = conversation is not null;
        _anchorRow = null;
        // A selected room always opens at its newest event.
        if (conversation is not null) QueueScrollToNewest();
    }

    private void QueueScrollToNewest()
    {
        if (_scrollQueued || !_pinToNewest) return;
        _scrollQueued = true;
        // Posted at Loaded priority so it runs after layout has produced the items. The checks
        // inside are repeated because pinning, the view model or the selection may change before
        // the post runs.
        Dispatcher.UIThread.Post(() =>
        {
            _scrollQueued = false;
            if (!_pinToNewest
                || _phone is null
                || _phone.CurrentConversation?.Id != _followConversationId
                || _phone.Events.Count == 0) return;
            ScrollToNewestNow();
        }, DispatcherPriority.Loaded);
    }

    private void ScrollToNewestNow()
    {
        if (_phone is not { Events.Count: > 0 }) return;
        EnsureTimelineScroll();
        _programmaticScroll = true;
        try
        {
            // ScrollIntoView brings the last item's container into view. ScrollToEnd then moves to
            // the bottom of the extent as measured at that point.
            TimelineList.ScrollIntoView(_phone.Events[^1]);
            _timelineScroll?.ScrollToEnd();
        }
        finally
        {
            _programmaticScroll = false; // never swallow real user scroll input
        }
    }

    // Remember the topmost visible (partially visible counts) row before older events are prepended,
    // so it can be kept in place afterwards.
    private void OnOlderEventsInserting(object? sender, EventArgs e)
    {
        EnsureTimelineScroll();
        if (_timelineScroll is null) {
            _anchorRow = null;
            return;
        }
        // max is the largest reachable offset, and being within 1 px of it counts as at the
        // bottom. For example, extent 2000 and viewport 600 give max 1400, so an offset of 1399.5
        // counts as pinned.
        var max = Math.Max(0, _timelineScroll.Extent.Height - _timelineScroll.Viewport.Height);
        _anchorWasPinned = _pinToNewest || _timelineScroll.Offset.Y >= max - 1;
        (_anchorRow, _anchorTop) = FirstVisibleRow();
    }

    private void OnOlderEventsInserted(object? sender, EventArgs e)
    {
        var anchor = _anchorRow;
        var top = _anchorTop;
        _anchorRow = null;
        // Layout is updated and the view scrolled right away, then once more after the Loaded pass
        // for containers measured later.
        if (_anchorWasPinned) {
            // A view that was at the newest event stays there.
            _pinToNewest = true;
            TimelineList.UpdateLayout();
            ScrollToNewestNow();
            QueueScrollToNewest();
            return;
        }

        // Without an anchor, because no row was visible or no viewer existed, the offset is left
        // unchanged.
        if (anchor is null) return;
        TimelineList.UpdateLayout();
        RestoreAnchor(anchor, top);
        // The anchor is restored twice: once now after the synchronous layout, and again after the
        // Loaded pass, when later-measured rows may have shifted it. The second call does nothing
        // if the anchor is within 0.5 px.
        Dispatcher.UIThread.Post(() => RestoreAnchor(anchor, top), DispatcherPriority.Loaded);
    }

    // The topmost realized row that is at least partly inside the viewport, with its top offset
    // relative to the viewport.
    private (MessengerEventViewModel? row, double top) FirstVisibleRow()
    {
        if (_timelineScroll is null) return (null, 0);
        MessengerEventViewModel? best = null;
        var bestTop = double.MaxValue;
        foreach (var c in TimelineList.GetRealizedContainers())
        {
            // Skips non-event containers and rows whose bottom is at or above the viewport top.
            // For example, a row at -30 with height 50 (bottom at 20) qualifies and beats a row at
            // 20.
            if (c.DataContext is not MessengerEventViewModel row
                || c.TranslatePoint(default, _timelineScroll) is not { } p
                || p.Y + c.Bounds.Height <= 0
                || p.Y >= bestTop) continue;
            best = row;
            bestTop = p.Y;
        }

        // If no row qualifies, the top is reported as 0 rather than double.MaxValue.
        return (best, best is null ? 0 : bestTop);
    }

    private void RestoreAnchor(MessengerEventViewModel anchor, double top)
    {
        EnsureTimelineScroll();
        // By the time the posted call runs, the anchor may have left Events; in that case nothing
        // moves.
        if (_timelineScroll is null
            || _phone is null
            || !_phone.Events.Contains(anchor)) return;
        // Bring the anchor's container back when it was recycled, then shift the offset by however
        // far the anchor moved.
        if (TimelineList.ContainerFromItem(anchor) is not { } container)
        {
            TimelineList.ScrollIntoView(anchor);
            TimelineList.UpdateLayout();
            container = TimelineList.ContainerFromItem(anchor);
        }

        if (container?.TranslatePoint(default, _timelineScroll) is not { } t) return;
        // delta is how far the anchor moved from its recorded top, and adding it to the offset
        // puts the anchor back. For example, recorded top 10 and 400 px of rows prepended above
        // put the anchor at 410, so the offset grows by 400.
        var delta = t.Y - top;
        // Differences under half a pixel are ignored, so the repeated restore does not nudge the
        // view.
        if (Math.Abs(delta) < 0.5) return;
        _programmaticScroll = true;
        try
        {
            _timelineScroll.Offset = new Vector(
                _timelineScroll.Offset.X,
                Math.Max(0, _timelineScroll.Offset.Y + delta));
        }
        finally
        {
            _programmaticScroll = false;
        }
    }

    // A requested jump to an event stops following the newest event and centres the target in the
    // viewport.
    private void OnScrollToEventRequested(
        object? sender,
        MessengerEventViewModel target)
    {
        // Pinning is cleared at once, so scroll events or load completions that arrive before the
        // posted jump cannot pull the view back to the newest event.
        _pinToNewest = false;
        Dispatcher.UIThread.Post(() =>
        {
            EnsureTimelineScroll();
            if (_timelineScroll is null || _phone is null
                || !_phone.Events.Contains(target)) return;
            TimelineList.ScrollIntoView(target);
            TimelineList.UpdateLayout();
            if (TimelineList.ContainerFromItem(target) is not { } container
                || container.TranslatePoint(default, _timelineScroll) is not { } point) return;
            // The target offset puts the container's top at (viewport − height) / 2, or at the top
            // when the row is taller than the viewport. For example, viewport 600 and row height
            // 100 give a desired top of 250, so a row at 900 raises the offset by 650.
            var delta = point.Y - Math.Max(
                0,
                (_timelineScroll.Viewport.Height - container.Bounds.Height) / 2);
            _programmaticScroll = true;
            try
            {
                _timelineScroll.Offset = new Vector(
                    _timelineScroll.Offset.X,
                    Math.Max(0, _timelineScroll.Offset.Y + delta));
            }
            finally
            {
                _programmaticScroll = false;
            }
        }, DispatcherPriority.Loaded);
    }

    private void EnsureTimelineScroll()
    {
        // The first ScrollViewer in the list's visual tree is taken as the timeline viewer. If a
        // different one appears, the ScrollChanged subscription moves over to it.
        var candidate = TimelineList.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        if (ReferenceEquals(candidate, _timelineScroll)) return;
        if (_timelineScroll is not null) _timelineScroll.ScrollChanged -= OnTimelineScrollChanged;
        _timelineScroll = candidate;
        if (_timelineScroll is not null) _timelineScroll.ScrollChanged += OnTimelineScrollChanged;
    }

    private void EnsureConversationScroll()
    {
        var candidate = ConversationList.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        if (ReferenceEquals(candidate, _conversationScroll)) return;
        _conversationScroll = candidate;
    }

    private void OnConversationScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // The viewer that raised the routed event replaces the cached one.
        if (e.Source is not ScrollViewer scroll) return;
        _conversationScroll = scroll;
        QueueConversationPageIfNearEnd();
    }

    private void QueueConversationPageIfNearEnd()
    {
        EnsureConversationScroll();
        // Nothing is queued while a post is pending, when no viewer exists, when the list is
        // hidden, or when the command cannot execute.
        if (_conversationLoadQueued || _conversationScroll is null || _phone is not
            {
                ShowConversationList: true
            } phone || !phone.LoadMoreConversationsCommand.CanExecute(null)) return;
        // remaining is the content height below the viewport's bottom edge. For example, extent
        // 3000, viewport 500 and offset 2200 leave 300, which is at most max(500, 160), so a page
        // is queued.
        var remaining = _conversationScroll.Extent.Height
            - _conversationScroll.Viewport.Height
            - _conversationScroll.Offset.Y;
        // Load the next page once no more than one viewport (at least 160 px) is left below.
        if (remaining > Math.Max(_conversationScroll.Viewport.Height, 160)) return;
        _conversationLoadQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _conversationLoadQueued = false;
            // Runs at Background priority. It rechecks that the same view model is still the
            // DataContext and the command can still execute, so a replaced view model never
            // receives the call.
            if (ReferenceEquals(DataContext, phone)
                && phone.ShowConversationList
                && phone.LoadMoreConversationsCommand.CanExecute(null))
                phone.LoadMoreConversationsCommand.Execute(null);
        }, DispatcherPriority.Background);
    }

    private void OnTimelineScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Events from this class's own offset changes are ignored, and so is any event when no
        // viewer is known.
        if (_timelineScroll is null || _programmaticScroll) return;
        var max = Math.Max(0, _timelineScroll.Extent.Height - _timelineScroll.Viewport.Height);
        // Geometry counts as changed when the extent or viewport height moved by more than 1 px,
        // for example when rows load or the control resizes.
        var geometryChanged = Math.Abs(e.ExtentDelta.Y) > 1 || Math.Abs(e.ViewportDelta.Y) > 1;

        // While pinned, a backward offset change without a geometry change is a user gesture (wheel,
        // thumb drag, touch): stop pinning so subsequently loaded pages never re-seize the view.
        if (_pinToNewest && e.OffsetDelta.Y < -1 && !geometryChanged)
        {
            _pinToNewest = false;
            QueueOlderPageIfNearStart();
            return;
        }

        // Reaching the bottom within 1 px turns pinning back on, even after a jump or a user
        // scroll.
        if (_timelineScroll.Offset.Y >= max - 1) _pinToNewest = true;
        // While pinned, a change in viewport or extent height scrolls back to the newest event.
        if (_pinToNewest && geometryChanged) QueueScrollToNewest();
        // A backward user scroll while not pinned is also handed to QueueOlderPageIfNearStart.
        if (!geometryChanged && e.OffsetDelta.Y < -1) QueueOlderPageIfNearStart();
    }
}
