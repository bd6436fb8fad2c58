/*
 * Keeps a chat transcript's scroll position in step with its view model. While the reader stays at
 * the end, the view follows the newest message. When earlier messages are prepended, it holds the
 * reading position steady. It places a requested message a third of the way down the viewport, and
 * it asks for earlier or later pages as the reader nears either edge. Attach and FollowTranscript
 * rewire handlers whenever the DataContext or the page's Current transcript changes. Most scroll
 * work is posted to the dispatcher so it runs after layout, and each posted action first checks
 * that the transcript has not been swapped meanwhile.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Valdetec.Desktop.ViewModels;
using System.ComponentModel;
using Key = Avalonia.Input.Key;

namespace Valdetec.Desktop.Views;

public sealed partial class MessagesView : UserControl
{
	private MessagesPageViewModel? _page;
	private TranscriptViewModel? _transcript;
	/// <summary>
	/// True while the view should stay at the newest message; upward scrolling, wheel or keys clear
	/// it, and reaching the end with no later page pending sets it again.
	/// </summary>
	private bool _pinToNewest;
	/// <summary>
	/// Ensures at most one scroll-to-end is posted at a time.
	/// </summary>
	private bool _scrollQueued;
	private bool _loadEarlierQueued;
	/// <summary>
	/// The topmost partly visible bubble and its Y within the scroll viewer, captured before a
	/// prepend and consumed once the new Version has been laid out.
	/// </summary>
	private (BubbleViewModel Item, double Y)? _readingAnchor;
	/// <summary>
	/// Holds containers from both item lists, so each bubble view model is told when it is realized
	/// and unrealized.
	/// </summary>
	private readonly Dictionary<Control, BubbleViewModel> _realizedBubbles = [];

	public MessagesView()
	{
		InitializeComponent();
		// Tunnel routing lets Escape close the image viewer before a focused child can handle the
		// key.
		AddHandler(KeyDownEvent, OnImageViewerKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
		TranscriptScroll.ScrollChanged += OnTranscriptScrollChanged;
		// Tunnel handlers record upward intent even if the scroll viewer later marks the input
		// handled.
		TranscriptScroll.AddHandler(PointerWheelChangedEvent, OnTranscriptPointerWheelChanged, Avalonia.Interactivity.RoutingStrategies.Tunnel);
		TranscriptScroll.AddHandler(KeyDownEvent, OnTranscriptKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
		DataContextChanged += (_, _) => Attach();
		TranscriptItems.ContainerPrepared += OnBubblePrepared;
		TranscriptItems.ContainerClearing += OnBubbleClearing;
		RecentlyDeletedItems.ContainerPrepared += OnBubblePrepared;
		RecentlyDeletedItems.ContainerClearing += OnBubbleClearing;
	}

	// The container lifecycle is the onscreen signal: Prepared fires when a
	// bubble is realized; Clearing fires when a container is recycled or the
	// panel tears down. The dictionary records which item each container
	// currently shows.
	private void OnBubblePrepared(object sender, ContainerPreparedEventArgs e)
	{
		// A reused container Prepares again for a recycled item without an
		// intervening Cleared, so drop the stale record first.
		if (_realizedBubbles.Remove(e.Container, out var previous))
		{
			// The recycled container's old item is no longer shown, so it is unrealized before the
			// new one is recorded.
			previous.Unrealize();
		}
		if (sender is ItemsControl list && list.ItemFromContainer(e.Container) is BubbleViewModel bubble)
		{
			_realizedBubbles[e.Container] = bubble;
			bubble.Realize();
		}
	}

	private void OnBubbleClearing(object? sender, ContainerClearingEventArgs e)
	{
		if (_realizedBubbles.Remove(e.Container, out var bubble))
		{
			bubble.Unrealize();
		}
	}

	private void OnImageViewerKeyDown(object? sender, KeyEventArgs e)
	{
		if (_page?.ImageViewer.IsOpen == true && e.Key == Key.Escape)
		{
			_page.ImageViewer.CloseCommand.Execute(null);
			// Focus moves back to this view once the viewer closes.
			Focus();
			e.Handled = true;
		}
	}

	private void Attach()
	{
		if (_page is not null)
		{
			// Unsubscribing first stops a replaced page from still driving this view.
			_page.PropertyChanged -= OnPageChanged;
		}
		_page = DataContext as MessagesPageViewModel;
		if (_page is not null)
		{
			_page.PropertyChanged += OnPageChanged;
		}
		// A null page passes null here, which detaches from the previous transcript.
		FollowTranscript(_page?.Current);
	}

	private void OnPageChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(MessagesPageViewModel.Current))
		{
			FollowTranscript(_page?.Current);
		}
	}

	private void FollowTranscript(TranscriptViewModel? transcript)
	{
		if (_transcript is not null)
		{
			_transcript.PropertyChanged -= OnTranscriptChanged;
			_transcript.PrependingMessages -= OnPrependingMessages;
			_transcript.ScrollToMessageRequested -= OnScrollToMessageRequested;
		}
		_transcript = transcript;
		// Each newly followed transcript starts pinned to its newest message with no pending
		// anchor.
		_pinToNewest = true;
		_readingAnchor = null;
		if (_transcript is not null)
		{
			_transcript.PropertyChanged += OnTranscriptChanged;
			_transcript.PrependingMessages += OnPrependingMessages;
			_transcript.ScrollToMessageRequested += OnScrollToMessageRequested;
			// A jump requested before this view attached takes precedence over scrolling to the
			// end.
			if (_transcript.Items.Count > 0 &&
				_transcript.PendingJumpTarget is { } target)
			{
				OnScrollToMessageRequested(_transcript, target);
			}
			else if (_transcript.Items.Count > 0)
			{
				ScrollToNewest();
			}
		}
	}

	private void OnTranscriptChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(TranscriptViewModel.Version))
		{
			// A pending anchor wins over pinning, so loading earlier messages never snaps the view
			// to the end.
			if (_readingAnchor is not null)
			{
				RestoreReadingPosition();
			}
			else if (_pinToNewest)
			{
				ScrollToNewest();
			}
		}
		else if (e.PropertyName == nameof(TranscriptViewModel.IsLoading) &&
			_transcript?.IsLoading == false)
		{
			QueueEarlierPage();
		}
	}

	private void OnPrependingMessages(object? sender, System.EventArgs e)
	{
		_readingAnchor = null;
		// The loop keeps the smallest top among bubbles whose bottom is below the viewport top and
		// whose top is above its bottom. For example, tops −50 (height 80), 20 and 80 pick −50,
		// while a bubble at −50 with height 40 is skipped.
		var distance = double.MaxValue;
		foreach (var control in TranscriptItems.GetRealizedContainers())
		{
			if (TranscriptItems.ItemFromContainer(control) is not BubbleViewModel item)
			{
				continue;
			}
			var position = control.TranslatePoint(default, TranscriptScroll);
			if (position is not Avalonia.Point top ||
				top.Y + control.Bounds.Height <= 0)
			{
				continue;
			}
			if (top.Y >= TranscriptScroll.Viewport.Height || top.Y >= distance)
			{
				continue;
			}
			distance = top.Y;
			_readingAnchor = (item, top.Y);
		}
	}

	private void RestoreReadingPosition()
	{
		var transcript = _transcript;
		// Posting at Loaded priority lets the prepended items be measured first. The captured
		// transcript discards the work if the view has switched meanwhile.
		Dispatcher.UIThread.Post(() =>
		{
			if (_transcript != transcript ||
				_readingAnchor is not var (item, y))
			{
				return;
			}
			_readingAnchor = null;
			RestoreAnchor(item, y);
			// A second pass at Loaded priority corrects drift caused by containers measured during
			// the first adjustment.
			Dispatcher.UIThread.Post(() => RestoreAnchor(item, y),
				DispatcherPriority.Loaded);
			// With the anchor now cleared, paging may continue if the reader is still near the
			// top.
			QueueEarlierPage();
		}, DispatcherPriority.Loaded);
	}

	private void RestoreAnchor(BubbleViewModel item, double y)
	{
		// The anchored bubble may have been removed by the reload.
		if (_transcript?.Items.Contains(item) != true)
		{
			return;
		}
		var container = TranscriptItems.ContainerFromItem(item);
		if (container is null)
		{
			// An unrealized item is scrolled into view and laid out so its container can be
			// measured.
			TranscriptItems.ScrollIntoView(item);
			TranscriptItems.UpdateLayout();
			container = TranscriptItems.ContainerFromItem(item);
		}
		var position = container?.TranslatePoint(default, TranscriptScroll);
		// If the anchor was at −50 and 800px were prepended, its top is now 750, so the offset
		// grows by 800. Shifts under half a pixel are ignored.
		if (position is Avalonia.Point top &&
			Math.Abs(top.Y - y) >= 0.5)
		{
			TranscriptScroll.Offset = new Avalonia.Vector(
				TranscriptScroll.Offset.X,
				Math.Max(0, TranscriptScroll.Offset.Y + top.Y - y));
		}
	}

	private void OnScrollToMessageRequested(object? sender,
		BubbleViewModel target)
	{
		// Unpinning stops the next Version change from pulling the view back to the end.
		_pinToNewest = false;
		Dispatcher.UIThread.Post(() =>
		{
			if (_transcript?.Items.Contains(target) != true)
			{
				return;
			}
			TranscriptItems.ScrollIntoView(target);
			TranscriptItems.UpdateLayout();
			if (TranscriptItems.ContainerFromItem(target)
				?.TranslatePoint(new Avalonia.Point(0, 0), TranscriptScroll)
				is Avalonia.Point position)
			{
				// With a viewport of 600 and the target at 500, the adjustment is 500 − 200 = 300,
				// leaving its top 200px down.
				var adjustment = position.Y - Math.Max(
					0, TranscriptScroll.Viewport.Height / 3);
				TranscriptScroll.Offset = new Avalonia.Vector(
					TranscriptScroll.Offset.X,
					Math.Max(0, TranscriptScroll.Offset.Y + adjustment));
			}
		}, DispatcherPriority.Loaded);
	}

	private void QueueEarlierPage()
	{
		// Only one earlier-page request is queued at a time.
		if (_loadEarlierQueued || !ShouldLoadEarlier())
		{
			return;
		}
		_loadEarlierQueued = true;
		var transcript = _transcript;
		Dispatcher.UIThread.Post(() =>
		{
			_loadEarlierQueued = false;
			// Conditions are rechecked because they can change before the Background post runs.
			if (_transcript == transcript && ShouldLoadEarlier() &&
				transcript!.LoadEarlierCommand.CanExecute(null))
			{
				transcript.LoadEarlierCommand.Execute(null);
			}
		}, DispatcherPriority.Background);
	}

	private bool ShouldLoadEarlier()
	{
		// The threshold is one viewport height but at least 240px from the top, so a 180px
		// viewport loads within 240px.
		return !_pinToNewest && _readingAnchor is null &&
			IsEffectivelyVisible &&
			TopLevel.GetTopLevel(this) is not null &&
			_transcript is { HasLoadError: false } transcript &&
			transcript.LoadEarlierCommand.CanExecute(null) &&
			TranscriptScroll.Offset.Y <=
				Math.Max(TranscriptScroll.Viewport.Height, 240);
	}

	private void ScrollToNewest()
	{
		if (_scrollQueued)
		{
			return;
		}
		_scrollQueued = true;
		// The scroll is deferred until the layout pass has run, so the end
		// reflects the measured size of the transcript.
		Dispatcher.UIThread.Post(() =>
		{
			// The flag is cleared before the check so later requests can post again.
			_scrollQueued = false;
			if (_pinToNewest)
			{
				TranscriptScroll.ScrollToEnd();
			}
		}, DispatcherPriority.Loaded);
	}

	private void OnTranscriptScrollChanged(object? sender,
		ScrollChangedEventArgs e)
	{
		var maxOffset = Math.Max(
			0, TranscriptScroll.Extent.Height - TranscriptScroll.Viewport.Height);
		// Upward movement is the signal that the reader left the end.
		var sizeChanged = Math.Abs(e.ExtentDelta.Y) > 1 ||
			Math.Abs(e.ViewportDelta.Y) > 1;
		if (_pinToNewest && e.OffsetDelta.Y < -1)
		{
			_pinToNewest = false;
		}
		// Within 1px of the end, pinning resumes only when no later page remains to be loaded.
		if (TranscriptScroll.Offset.Y >= maxOffset - 1 && _transcript?.HasLater != true)
		{
			_pinToNewest = true;
		}
		// Growth of the extent or viewport while pinned re-follows the end.
		if (_pinToNewest && sizeChanged)
		{
			ScrollToNewest();
		}
		QueueEarlierPage();
		QueueLaterPage(maxOffset);
	}

	private void QueueLaterPage(double newestOffset)
	{
		var transcript = _transcript;
		// With a viewport of 500 and an end offset of 2000, loading starts once the offset reaches
		// 1500.
		if (transcript?.HasLater != true ||
			!transcript.LoadLaterCommand.CanExecute(null) ||
			TranscriptScroll.Offset.Y <
				newestOffset - Math.Max(TranscriptScroll.Viewport.Height, 240))
		{
			return;
		}
		Dispatcher.UIThread.Post(() =>
		{
			// The transcript and command state are rechecked when the Background post finally
			// runs.
			if (_transcript == transcript && transcript.LoadLaterCommand.CanExecute(null))
			{
				transcript.LoadLaterCommand.Execute(null);
			}
		}, DispatcherPriority.Background);
	}

	private void OnTranscriptPointerWheelChanged(object? sender,
		Avalonia.Input.PointerWheelEventArgs e)
	{
		// A positive Y delta is upward wheel motion.
		if (e.Delta.Y > 0)
		{
			_pinToNewest = false;
		}
	}

	private void OnTranscriptKeyDown(object? sender, KeyEventArgs e)
	{
		// These keys move toward older messages, so they end following the newest.
		if (e.Key is Key.Up or Key.PageUp or Key.Home)
		{
			_pinToNewest = false;
		}
	}
}
