using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

/// <summary>
/// Photos browser: a virtualized grid of photo rows plus a full-screen viewer
/// with zoom and pan.
/// </summary>
public sealed partial class PhotosView : UserControl
{
    /// <summary>
    /// The two wheel steps are reciprocals (1.25 × 0.8 = 1), so one notch in followed by one notch
    /// out returns to the same zoom.
    /// </summary>
    private const double WheelStepIn = 1.25;
    private const double WheelStepOut = 0.8;

    private bool _panning;
    private Point _panStart;
    private Vector _panStartOffset;
    private readonly Dictionary<Control, PhotoRowViewModel> _realizedRows = new();
    private bool _loadMoreQueued;
    private bool _viewerOpenedFromKeyboard;

    public PhotosView()
    {
        InitializeComponent();
        AddHandler(KeyDownEvent, OnViewerKeyDown, RoutingStrategies.Tunnel);
        PhotoViewerOverlay.AddHandler(PointerWheelChangedEvent, OnViewerWheel, RoutingStrategies.Tunnel);
        PhotoGrid.AddHandler(PointerPressedEvent, OnGridPointerPressed, RoutingStrategies.Tunnel);
        PhotoGrid.AddHandler(ScrollViewer.ScrollChangedEvent, OnPhotoGridScrollChanged, RoutingStrategies.Bubble);
        PhotoGrid.ContainerPrepared += OnPhotoRowPrepared;
        PhotoGrid.ContainerClearing += OnPhotoRowClearing;
        ViewerFitImage.PointerPressed += OnFitImagePointerPressed;
        ViewerZoomImage.PointerPressed += OnZoomImagePointerPressed;
        ViewerZoomImage.PointerMoved += OnZoomImagePointerMoved;
        ViewerZoomImage.PointerReleased += OnZoomImagePointerReleased;
        PhotoGrid.SizeChanged += (_, e) => (DataContext as PhotosPageViewModel)?.SetViewportWidth(e.NewSize.Width - 16);
    }

    // Flyout close buttons just close their flyout.

    private void OnCloseAlbumsClick(object? sender, RoutedEventArgs e)
        => AlbumsButton.Flyout?.Hide();

    private void OnClosePeopleClick(object? sender, RoutedEventArgs e)
        => PeopleButton.Flyout?.Hide();

    // Posted: Click is raised before the button runs its command, and a hidden flyout's rows lose
    // the page the command binds to.
    private void OnAlbumChosen(object? sender, RoutedEventArgs e)
        => Dispatcher.UIThread.Post(() => AlbumsButton.Flyout?.Hide());

    // Rows are a ListBox, so each visible row is a container that gets realized
    // and unrealized; row view models follow the virtualizer as it prepares and
    // recycles containers.
    private void OnPhotoRowPrepared(object? sender, ContainerPreparedEventArgs e)
    {
        // A container can be prepared again for a different item without a clearing event first,
        // so the earlier row is unrealized here to keep every Realize paired with exactly one
        // Unrealize.
        if (_realizedRows.Remove(e.Container, out PhotoRowViewModel? previous))
        {
            previous.Unrealize();
        }

        if (PhotoGrid.ItemFromContainer(e.Container) is PhotoRowViewModel rowViewModel)
        {
            _realizedRows[e.Container] = rowViewModel;
            rowViewModel.Realize();
            return;
        }

        // Realizing the load-more item means the end of the loaded list has come into view.
        if (PhotoGrid.ItemFromContainer(e.Container) is PhotoLoadMoreViewModel
            && DataContext is PhotosPageViewModel paging && paging.LoadMoreCommand.CanExecute(null))
        {
            QueueNextPhotoPage(paging);
        }
    }

    // Queue rather than synchronous execution: starting the next page while the
    // virtualizer is mid-realization would reenter the grid's layout pass.
    private void QueueNextPhotoPage(PhotosPageViewModel page)
    {
        // Row preparation and scroll changes can both fire in one pass; this flag collapses them
        // into a single posted request.
        if (_loadMoreQueued)
        {
            return;
        }

        _loadMoreQueued = true;
        // Background priority lets the pending layout and render work finish before the next page
        // starts.
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before executing so a later trigger can queue again, and the
            // request is dropped if the page was replaced in the meantime.
            _loadMoreQueued = false;
            if (ReferenceEquals(DataContext, page) && page.LoadMoreCommand.CanExecute(null))
            {
                page.LoadMoreCommand.Execute(null);
            }
        }, DispatcherPriority.Background);
    }

    private void OnPhotoGridScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (e.Source is not ScrollViewer scroll || DataContext is not PhotosPageViewModel page
            || !page.LoadMoreCommand.CanExecute(null))
        {
            return;
        }

        // Distance left below the viewport. For example, extent 3000, viewport 800 and offset 1900
        // leave 300, which is within max(800, 240) = 800, so the next page is requested.
        double distance = scroll.Extent.Height - scroll.Viewport.Height - scroll.Offset.Y;
        if (distance <= Math.Max(scroll.Viewport.Height, 240))
        {
            QueueNextPhotoPage(page);
        }
    }

    private void OnPhotoRowClearing(object? sender, ContainerClearingEventArgs e)
    {
        if (_realizedRows.Remove(e.Container, out PhotoRowViewModel? rowViewModel))
        {
            rowViewModel.Unrealize();
        }
    }

    // ---- Viewer interaction -------------------------------------------------

    private PhotoViewerViewModel? OpenViewer
        => DataContext is PhotosPageViewModel page && page.Viewer is { IsOpen: true } viewer ? viewer : null;

    private void OnViewerKeyDown(object? sender, KeyEventArgs e)
    {
        // This handler tunnels from the view root, so the open viewer sees keys before the focused
        // control; with no viewer open, keys fall through to grid navigation.
        PhotoViewerViewModel? viewer = OpenViewer;
        if (viewer is null)
        {
            OnGridKeyDown(e);
            return;
        }

        switch (e.Key)
        {
            case Key.Escape:
                viewer.CloseCommand.Execute(null);
                // Closing from the keyboard returns focus to the tile that was
                // shown in the viewer, so the user can continue browsing there.
                if (_viewerOpenedFromKeyboard && viewer.Current is { } openedTile
                    && DataContext is PhotosPageViewModel page)
                {
                    FocusTile(page, openedTile);
                }

                _viewerOpenedFromKeyboard = false;
                e.Handled = true;
                break;
            case Key.Left:
                viewer.PreviousCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Right:
                viewer.NextCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Space:
                bool wasZoomed = viewer.IsZoomed;
                viewer.ToggleZoomCommand.Execute(null);
                // Entering zoom from the keyboard keeps the photo centered.
                if (!wasZoomed && viewer.IsZoomed && viewer.Image is { } bitmap)
                {
                    // Centers the zoomed image. For example, a 2000-wide bitmap at zoom 1 in an
                    // 800-wide area gives an X offset of (2000 - 800) / 2 = 600.
                    PostOffset(
                        (bitmap.Size.Width * viewer.Zoom - ViewerImageArea.Bounds.Width) / 2,
                        (bitmap.Size.Height * viewer.Zoom - ViewerImageArea.Bounds.Height) / 2);
                }

                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Keyboard model for the grid and rows:
    /// Enter opens, Escape clears the selection, arrows walk between tiles —
    /// crossing row edges — Space toggles, Shift+Space range-selects, and
    /// Ctrl+A selects every loaded photo. Focus stays on the tile; selection is
    /// separate state.
    /// </summary>
    private void OnGridKeyDown(KeyEventArgs e)
    {
        // Keys typed into a TextBox keep their text-editing meaning.
        if (DataContext is not PhotosPageViewModel page || e.Source is not Visual source
            || source is TextBox)
        {
            return;
        }

        bool extend = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        bool control = e.KeyModifiers.HasFlag(KeyModifiers.Control);

        // Grid-level selection commands need no focused tile.
        if (e.Key == Key.A && control && page.ShowGrid)
        {
            page.SelectAllLoadedCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Escape is consumed only when there is a selection to clear; otherwise it keeps routing.
        if (e.Key == Key.Escape && page.HasSelection)
        {
            page.ClearSelectionCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (TileFrom(source) is not { } tile)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Enter when !control && !extend:
                // Recorded so that Escape in the viewer can return focus to this tile.
                _viewerOpenedFromKeyboard = true;
                page.OpenViewerCommand.Execute(tile);
                e.Handled = true;
                break;
            case Key.Space when !control:
                if (extend)
                {
                    page.SelectRangeCommand.Execute(tile);
                }
                else
                {
                    page.ToggleTileCommand.Execute(tile);
                }

                e.Handled = true;
                break;
            // Arrows are handled even at the grid's edges, where there is no neighbour, so they
            // never reach other controls.
            case Key.Left or Key.Right or Key.Up or Key.Down:
                TileViewModel? next = NeighbourOf(page, tile, e.Key);
                if (next is not null)
                {
                    FocusTile(page, next);
                }

                e.Handled = true;
                break;
        }
    }

    private static TileViewModel? TileFrom(Visual source)
        => source.GetSelfAndVisualAncestors()
            .OfType<Button>()
            .FirstOrDefault(button => button.Classes.Contains("tileButton"))
            ?.DataContext as TileViewModel;

    /// <summary>
    /// The tile one step from <paramref name="tile"/> in the arrow key's
    /// direction, crossing row edges and skipping rows without tiles (Up/Down
    /// land on the same column, or the last tile of a shorter row).
    /// </summary>
    private static TileViewModel? NeighbourOf(PhotosPageViewModel page, TileViewModel tile, Key key)
    {
        int rowIndex = IndexOfRow(page, tile);
        if (rowIndex < 0)
        {
            return null;
        }

        // The cast holds because IndexOfRow only returns indexes of PhotoRowViewModel items.
        var row = (PhotoRowViewModel)page.Rows[rowIndex];
        int column = IndexOf(row.Tiles, tile);
        switch (key)
        {
            case Key.Left:
                if (column > 0)
                {
                    return row.Tiles[column - 1];
                }

                return AdjacentRow(page, rowIndex, -1) is { Tiles.Count: > 0 } previous
                    ? previous.Tiles[^1]
                    : null;
            case Key.Right:
                if (column < row.Tiles.Count - 1)
                {
                    return row.Tiles[column + 1];
                }

                return AdjacentRow(page, rowIndex, 1) is { Tiles.Count: > 0 } following
                    ? following.Tiles[0]
                    : null;
            case Key.Up:
            case Key.Down:
                PhotoRowViewModel? target = AdjacentRow(page, rowIndex, key == Key.Up ? -1 : 1);
                // AdjacentRow returns only rows with tiles, so the index is never negative. Column
                // 5 into a 3-tile row lands on index 2.
                return target is null ? null : target.Tiles[Math.Min(column, target.Tiles.Count - 1)];
            default:
                return null;
        }
    }

    private static PhotoRowViewModel? AdjacentRow(PhotosPageViewModel page, int rowIndex, int step)
    {
        // Walks outward one item at a time, skipping non-row items such as the load-more entry and
        // rows with no tiles.
        for (int i = rowIndex + step; i >= 0 && i < page.Rows.Count; i += step)
        {
            if (page.Rows[i] is PhotoRowViewModel { Tiles.Count: > 0 } row)
            {
                return row;
            }
        }

        return null;
    }

    private static int IndexOfRow(PhotosPageViewModel page, TileViewModel tile)
    {
        for (int i = 0; i < page.Rows.Count; i++)
        {
            if (page.Rows[i] is PhotoRowViewModel row && IndexOf(row.Tiles, tile) >= 0)
            {
                return i;
            }
        }

        return -1;
    }

    private static int IndexOf(IReadOnlyList<TileViewModel> tiles, TileViewModel tile)
    {
        for (int i = 0; i < tiles.Count; i++)
        {
            // Reference identity is compared, not Equals, so two tiles that compare equal are
            // still told apart.
            if (ReferenceEquals(tiles[i], tile))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Scrolls the destination row into view first, then focuses the tile.
    /// </summary>
    private void FocusTile(PhotosPageViewModel page, TileViewModel tile)
    {
        int rowIndex = IndexOfRow(page, tile);
        if (rowIndex < 0)
        {
            return;
        }

        PhotoGrid.ScrollIntoView(rowIndex);
        if (!TryFocus(rowIndex, tile))
        {
            // The container materializes on the next layout pass.
            Dispatcher.UIThread.Post(() => TryFocus(rowIndex, tile), DispatcherPriority.Loaded);
        }
    }

    private bool TryFocus(int rowIndex, TileViewModel tile)
    {
        // ContainerFromIndex yields nothing for a row the virtualizer has not realized yet.
        if (PhotoGrid.ContainerFromIndex(rowIndex) is not Control container)
        {
            return false;
        }

        Button? button = container.GetVisualDescendants()
            .OfType<Button>()
            .FirstOrDefault(candidate => candidate.Classes.Contains("tileButton")
                && ReferenceEquals(candidate.DataContext, tile));
        return button is not null && button.Focus(NavigationMethod.Directional);
    }

    // Shift-click range-selects and Ctrl-click toggles a tile; Space and
    // Shift+Space remain the keyboard equivalents.
    private void OnGridPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Runs on tunnel, before the tile button sees the press. Plain clicks return early and
        // stay with the button.
        if (DataContext is not PhotosPageViewModel page || page.Viewer.IsOpen
            || !e.GetCurrentPoint(PhotoGrid).Properties.IsLeftButtonPressed)
        {
            return;
        }

        bool range = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        bool toggle = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        if (!range && !toggle)
        {
            return;
        }

        TileViewModel? tile = (e.Source as Visual)?.GetSelfAndVisualAncestors()
            .Select(visual => visual.DataContext).OfType<TileViewModel>().FirstOrDefault();
        if (tile is null)
        {
            return;
        }

        if (range)
        {
            page.SelectRangeCommand.Execute(tile);
        }
        else
        {
            page.ToggleTileCommand.Execute(tile);
        }

        // Marking the event handled stops it from reaching the tile's own press handling, so a
        // modified click only changes the selection.
        e.Handled = true;
    }

    /// <summary>
    /// Wheel over the viewer: from fit, wheel-in enters zoom one step above the
    /// fit scale (wheel-out does nothing); while zoomed, each notch scales by a
    /// fixed step anchored at the cursor, and zooming out past the fit scale
    /// releases back to fit.
    /// </summary>
    private void OnViewerWheel(object? sender, PointerWheelEventArgs e)
    {
        // Zero vertical delta, as from a horizontal-only wheel, leaves the viewer untouched.
        if (OpenViewer is not { } viewer || viewer.Image is not { } image || e.Delta.Y == 0)
        {
            return;
        }

        // Handled before any early return so the wheel never scrolls the viewer content.
        e.Handled = true;
        double step = e.Delta.Y > 0 ? WheelStepIn : WheelStepOut;
        double fit = FitScale(image);
        if (!viewer.IsZoomed)
        {
            // Wheel-out from fit does nothing, and no zoom is entered once fit already reaches the
            // 8x cap used by double-click.
            if (step < 1 || fit >= 8)
            {
                return;
            }

            EnterZoomAnchored(viewer, image, fit, fit * step, e.GetPosition(ViewerImageArea));
            return;
        }

        double current = viewer.Zoom;
        double target = current * step;
        // Releases only when a notch crosses the fit scale from above. With fit 0.5, current 0.6
        // gives target 0.48, so the view returns to fit.
        if (step < 1 && current > fit && target <= fit)
        {
            viewer.ExitZoom();
            return;
        }

        Point pointer = e.GetPosition(ViewerScroll);
        Vector offset = ViewerScroll.Offset;
        // Content coordinate under the cursor. Offset 100 plus pointer 200 at zoom 2 gives 150; at
        // zoom 2.5 the new offset is 375 - 200 = 175.
        double contentX = (offset.X + pointer.X) / current;
        double contentY = (offset.Y + pointer.Y) / current;
        viewer.SetZoom(target);
        // viewer.Zoom is read after SetZoom so the offset matches the zoom actually applied.
        PostOffset(contentX * viewer.Zoom - pointer.X, contentY * viewer.Zoom - pointer.Y);
    }

    private void OnFitImagePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.ClickCount != 2 || OpenViewer is not { } viewer || viewer.Image is not { } image)
        {
            return;
        }

        // Fit -> 1x, or twice the fit scale when fit already covers 1x, capped
        // at 8x.
        double fit = FitScale(image);
        // Fit 0.4 gives 1, fit 1.5 gives 3, fit 5 gives 8, and fit 9 gives 8, which is not above
        // fit, so nothing happens.
        double target = Math.Min(fit >= 1 ? fit * 2 : 1, 8);
        if (target > fit)
        {
            EnterZoomAnchored(viewer, image, fit, target, e.GetPosition(ViewerImageArea));
        }

        e.Handled = true;
    }

    private void OnZoomImagePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (OpenViewer is not { } viewer || !e.GetCurrentPoint(ViewerZoomImage).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // A double-click is checked before a pan starts, so the second press leaves zoom instead
        // of beginning a drag.
        if (e.ClickCount == 2)
        {
            viewer.ExitZoom();
            e.Handled = true;
            return;
        }

        _panning = true;
        _panStart = e.GetPosition(ViewerScroll);
        _panStartOffset = ViewerScroll.Offset;
        // Capture keeps move and release events coming while the drag leaves the image.
        e.Pointer.Capture(ViewerZoomImage);
        e.Handled = true;
    }

    /// <summary>
    /// Drag pans over overflow on both axes.
    /// </summary>
    private void OnZoomImagePointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_panning)
        {
            return;
        }

        Point now = e.GetPosition(ViewerScroll);
        ViewerScroll.Offset = new Vector(
            Math.Max(0, _panStartOffset.X - (now.X - _panStart.X)),
            Math.Max(0, _panStartOffset.Y - (now.Y - _panStart.Y)));
    }

    private void OnZoomImagePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_panning)
        {
            return;
        }

        _panning = false;
        e.Pointer.Capture(null);
    }

    private double FitScale(Bitmap image)
    {
        Rect region = ViewerImageArea.Bounds;
        // Before layout, or for an empty bitmap, 1 is returned rather than dividing by zero.
        if (region.Width <= 0 || region.Height <= 0 || image.Size.Width <= 0 || image.Size.Height <= 0)
        {
            return 1;
        }

        // An 800×600 area with a 4000×2000 image gives min(0.2, 0.3) = 0.2.
        return Math.Min(region.Width / image.Size.Width, region.Height / image.Size.Height);
    }

    /// <summary>
    /// Enters a zoom tier keeping the content under the pointer fixed, derived
    /// from the fit layout so it stays exact even when the scroll offset is
    /// still 0 (first zoom step arrives before any zoomed layout): the image is
    /// centered at fit scale, so content = (pointer - fitOrigin) / fitScale.
    /// </summary>
    private void EnterZoomAnchored(PhotoViewerViewModel viewer, Bitmap image, double fitScale, double targetZoom, Point pointer)
    {
        // Continuing that example, the image renders at 800×400 with originY = 100. A pointer at
        // (400, 300) maps to content (2000, 1000), which at zoom 1 yields an offset of (1600,
        // 700).
        double originX = (ViewerImageArea.Bounds.Width - image.Size.Width * fitScale) / 2;
        double originY = (ViewerImageArea.Bounds.Height - image.Size.Height * fitScale) / 2;
        double contentX = (pointer.X - originX) / fitScale;
        double contentY = (pointer.Y - originY) / fitScale;
        viewer.SetZoom(targetZoom);
        PostOffset(contentX * viewer.Zoom - pointer.X, contentY * viewer.Zoom - pointer.Y);
    }

    // The scroll viewport extent is known only after the size change lands.
    private void PostOffset(double x, double y)
        => Dispatcher.UIThread.Post(
            () => ViewerScroll.Offset = new Vector(Math.Max(0, x), Math.Max(0, y)),
            DispatcherPriority.Loaded);
}
