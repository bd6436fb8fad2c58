/*
 * View models for a photo grid whose flow mixes month headers, rows of tiles and a trailing
 * load-more item, plus chips for choosing the browsing scope and the media filter. A tile loads
 * its thumbnail lazily: reading Thumbnail calls Realize, which starts an asynchronous load through
 * ThumbnailLoader, and Unrealize cancels that load and drops the bitmap. A generation counter
 * shared by these methods lets a finished load apply its bitmap only if no Realize, Unrealize or
 * Dispose happened after it started. Rows pass Realize and Unrealize on to each of their tiles.
 */
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Categories;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

public sealed partial class TileViewModel : ViewModelBase, IDisposable
{
    private readonly ThumbnailLoader _thumbnails;
    private Avalonia.Media.Imaging.Bitmap? _thumbnail;
    /// <summary>
    /// Starts true, so a new tile shows no placeholder until a load has finished.
    /// </summary>
    private bool _pending = true;
    private CancellationTokenSource? _realizationCancellation;
    /// <summary>
    /// Set by Realize and cleared by Unrealize and Dispose, so repeated reads of Thumbnail start at
    /// most one load.
    /// </summary>
    private bool _queued;
    /// <summary>
    /// Incremented by Realize, Unrealize and Dispose; each load captures the value it started with
    /// and compares it when it finishes.
    /// </summary>
    private int _generation;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Tooltip))]
    private bool _isFromICloud;

    internal TileViewModel(PhotoAsset asset, ThumbnailLoader thumbnails)
    {
        Asset = asset;
        _thumbnails = thumbnails;
    }

    public PhotoAsset Asset { get; }
    public bool IsVideo => Asset.Kind == AssetKind.Video;
    public bool IsFavorite => Asset.IsFavorite;

    public string DurationText
    {
        get
        {
            // 3725 seconds is at least one hour and formats as 1:02:05; 125 seconds formats as
            // 2:05.
            var duration = TimeSpan.FromSeconds(Asset.DurationSeconds);
            return duration.TotalHours >= 1
                ? duration.ToString(@"h\:mm\:ss", System.Globalization.CultureInfo.CurrentCulture)
                : duration.ToString(@"m\:ss", System.Globalization.CultureInfo.CurrentCulture);
        }
    }

    public string Tooltip
    {
        get
        {
            var recovery = Asset.Recovery;
            if (recovery is null)
            {
                var text = Asset.Taken is { } taken
                    ? $"{Asset.FileName} · {taken.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)}"
                    : Asset.FileName;
                return text + (IsFromICloud ? " · Original from iCloud, on this PC" : string.Empty);
            }
            // Recovery assets show their domain, relative path and description instead of the file
            // name and date.
            return $"{recovery.Domain}/{recovery.RelativePath}\n{recovery.Description}";
        }
    }

    public bool IsThumbnailPending
    {
        get => _pending;
        private set
        {
            if (SetProperty(ref _pending, value))
            {
                OnPropertyChanged(nameof(ShowPlaceholder));
            }
        }
    }

    /// <summary>
    /// True only after a load has finished without producing a bitmap.
    /// </summary>
    public bool ShowPlaceholder => Thumbnail is null && !IsThumbnailPending;
    internal bool HoldsThumbnail => _thumbnail is not null;
    public Avalonia.Media.Imaging.Bitmap? Thumbnail
    {
        get
        {
            // The getter has a side effect: the first time a binding reads it, the thumbnail load
            // starts.
            Realize();
            return _thumbnail;
        }
    }

    internal void Realize()
    {
        // Skips the load if one is already queued or a result has already been applied.
        if (_queued || !IsThumbnailPending)
        {
            return;
        }
        _queued = true;
        _realizationCancellation = new CancellationTokenSource();
        // Example: Realize gives 1, Unrealize gives 2, Realize gives 3; when the first load
        // finishes it sees 1 against 3 and discards its bitmap.
        var generation = ++_generation;
        _ = LoadAsync(generation, _realizationCancellation.Token);
    }

    internal void Unrealize()
    {
        _generation++;
        _queued = false;
        _realizationCancellation?.Cancel();
        _realizationCancellation?.Dispose();
        _realizationCancellation = null;
        // If a bitmap was held, the tile returns to pending so a later Realize loads it again;
        // _pending is set directly, so no change notification is raised here.
        if (_thumbnail is not null)
        {
            _thumbnail = null;
            _pending = true;
        }
    }

    /// <summary>
    /// Recovery assets ask the loader for a size of 256, while camera-roll assets pass null. The
    /// result is applied and notified only if the generation still matches.
    /// </summary>
    private async Task LoadAsync(int generation, CancellationToken cancellationToken)
    {
        Avalonia.Media.Imaging.Bitmap? thumbnail;
        try
        {
            // A recovery asset names its own domain; camera-roll
            // assets have none, so the default domain is used.
            thumbnail = await _thumbnails.LoadAsync(
                Asset.Recovery?.Domain ?? "CameraRollDomain",
                Asset.ThumbnailRelativePath,
                cancellationToken,
                Asset.Recovery is not null ? 256 : null).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation from this tile's own token ends the load quietly; other exceptions
            // are not caught here.
            return;
        }
        if (generation != _generation)
        {
            return;
        }
        _thumbnail = thumbnail;
        _realizationCancellation?.Dispose();
        _realizationCancellation = null;
        IsThumbnailPending = false;
        OnPropertyChanged(nameof(Thumbnail));
        OnPropertyChanged(nameof(ShowPlaceholder));
    }

    /// <summary>
    /// Does the same as Unrealize, except that it always drops the bitmap and leaves _pending as it
    /// is.
    /// </summary>
    public void Dispose()
    {
        _generation++;
        _queued = false;
        _realizationCancellation?.Cancel();
        _realizationCancellation?.Dispose();
        _realizationCancellation = null;
        _thumbnail = null;
    }
}

/// <summary>
/// A month section header, one item in the photo grid's flow.
/// </summary>
public sealed class MonthHeaderViewModel
{
    public MonthHeaderViewModel(string title)
    {
        Title = title;
    }

    public string Title { get; }
}

/// <summary>
/// A row of tiles laid out as cells of one equal-height row.
/// </summary>
public sealed class PhotoRowViewModel
{
    private readonly Avalonia.Collections.AvaloniaList<TileViewModel> _tiles;

    public PhotoRowViewModel(IReadOnlyList<TileViewModel> tiles)
    {
        // The tiles are copied into an AvaloniaList so Append can add to the row and the list
        // raises change notifications.
        _tiles = new Avalonia.Collections.AvaloniaList<TileViewModel>(tiles);
    }

    public IReadOnlyList<TileViewModel> Tiles => _tiles;
    internal void Append(TileViewModel tile) => _tiles.Add(tile);
    internal void Realize()
    {
        foreach (var tile in Tiles)
        {
            tile.Realize();
        }
    }

    internal void Unrealize()
    {
        foreach (var tile in Tiles)
        {
            tile.Unrealize();
        }
    }
}

/// <summary>
/// The trailing "Load more" item.
/// </summary>
public sealed class PhotoLoadMoreViewModel
{
    private PhotoLoadMoreViewModel()
    {
    }

    /// <summary>
    /// The private constructor makes this single instance the only one.
    /// </summary>
    public static PhotoLoadMoreViewModel Instance { get; } = new();
}

/// <summary>
/// A chip for one browsing scope; the active chip marks the active scope.
/// </summary>
public sealed partial class ScopeChipViewModel : ViewModelBase
{
    public ScopeChipViewModel(PhotoScope scope, string title)
    {
        Scope = scope;
        Title = title;
    }

    public PhotoScope Scope { get; }
    public string Title { get; }
    [ObservableProperty] private bool _isActive;
}

/// <summary>
/// A media-kind filter chip that can be shown or hidden and activated.
/// </summary>
public sealed partial class MediaFilterChipViewModel : ViewModelBase
{
    public MediaFilterChipViewModel(PhotoMediaFilter filter, string title)
    {
        Filter = filter;
        Title = title;
        // Filter chips start visible.
        _isShown = true;
    }

    public PhotoMediaFilter Filter { get; }
    public string Title { get; }
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isShown;
}
