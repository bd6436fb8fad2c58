using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Files;
using Valdetec.Core.Sessions;
using Valdetec.Cloud;
using Valdetec.Desktop.Services;
using System.Globalization;
using System.IO;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The photo gallery: one tile (or one video still) at a time, full-size, with
/// previous/next walking the same ordered list the grid drew from.
///
/// The grid's own thumbnails are 256-pixel squares and stretch when blown up to this size;
/// this decodes the actual file from the backup instead, so a photo looks like a photo. A
/// video can only ever be its poster frame, since there is no video player in the window
/// yet — the viewer says so rather than pretending.
/// </summary>
public sealed partial class PhotoViewerViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// 0.05 to 8 is 5% to 800% of the decoded bitmap's size.
    /// </summary>
    public const double MinZoom = 0.05, MaxZoom = 8;
    /// <summary>
    /// Images wider than this are scaled to this width while decoding; a 4,032-wide photo comes out
    /// 2,560 wide.
    /// </summary>
    private const int DecodeTargetWidth = 2560;
    /// <summary>
    /// 256 MiB, or 268,435,456 bytes, of compressed file, checked before reading.
    /// </summary>
    private const long MaxDecodeBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Decoded pixel area limit, checked from the header before the full decode.
    /// </summary>
    private const long MaxDecodePixels = 64_000_000;

    private readonly BackupSession _session;
    private readonly ThumbnailLoader _thumbnails;
    private readonly Func<IReadOnlyList<BackupEntry>, Task> _extract;
    private readonly Func<BackupSession, IReadOnlyList<BackupEntry>,
        IReadOnlyList<ExtractionProblem>, IReadOnlyDictionary<long, DateTimeOffset>, Task>? _saveDated;
    private readonly Action<string> _note;
    private readonly SessionWorkScope? _work;
    private readonly IImageDecoder _images;
    private readonly Func<bool> _canDecodeHeif;
    private readonly Func<PhotoAsset, CancellationToken, Task<(Bitmap? Bitmap, bool OfferFetch)>> _decodeOriginal;
    private readonly Func<string, Task>? _openInWindows;
    private bool _disposed;
    private BackupEntry? _pairedVideo;
    private BackupEntry? _keptCopy;
    private FetchedOriginal? _fromICloud;
    // The decoded bitmap this viewer created itself, as opposed to a shared thumbnail.
    private Bitmap? _ownedImage;

    // Cancels the load in flight when the shown tile moves on: walking a gallery past a
    // decode still in progress must not let the picture for the new tile land for the old one.
    private CancellationTokenSource? _load;
    private IReadOnlyList<TileViewModel> _tiles = Array.Empty<TileViewModel>();
    /// <summary>
    /// -1 means nothing is shown yet; HasPrevious and HasNext are both false in this state.
    /// </summary>
    private int _index = -1;

    public PhotoViewerViewModel(BackupSession session, ThumbnailLoader thumbnails,
        Func<IReadOnlyList<BackupEntry>, Task> extract, Action<string> note,
        SessionServices? services = null)
        : this(session, thumbnails, extract, note, services, ImageDecoder.Default,
            static () => ImageDecoder.IsHeifCodecAvailable, null)
    {
    }

    /// <remarks>
    /// The decoding pipeline and HEIF-codec probe are injected at this boundary, so the viewer
    /// workflow, stale-state clearing and the save contract can be exercised without a real codec.
    /// </remarks>
    internal PhotoViewerViewModel(BackupSession session, ThumbnailLoader thumbnails,
        Func<IReadOnlyList<BackupEntry>, Task> extract, Action<string> note,
        SessionServices? services, IImageDecoder images, Func<bool> canDecodeHeif,
        Func<PhotoAsset, CancellationToken, Task<(Bitmap? Bitmap, bool OfferFetch)>>? decodeOriginal)
    {
        ArgumentNullException.ThrowIfNull(images);
        ArgumentNullException.ThrowIfNull(canDecodeHeif);
        _session = session;
        _thumbnails = thumbnails;
        _extract = extract;
        _saveDated = services?.SaveWithUnavailable;
        _note = note;
        _work = services?.Work;
        _openInWindows = services?.RevealInExplorer;
        _images = images;
        _canDecodeHeif = canDecodeHeif;
        // Omitting the seam keeps production behaviour.
        _decodeOriginal = decodeOriginal ?? DecodeOriginalAsync;
    }

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TitleText)), NotifyPropertyChangedFor(nameof(SubtitleText)),
     NotifyPropertyChangedFor(nameof(IsVideo)), NotifyPropertyChangedFor(nameof(ShowVideoNote)),
     NotifyPropertyChangedFor(nameof(CurrentNoPreviewNote))]
    private TileViewModel? _current;
    [ObservableProperty] private Bitmap? _image;
    [ObservableProperty] private bool _isLoading;

    /// <summary>A bounded preview is not evidence of satisfactory image detail.</summary>
    [ObservableProperty] private bool _isThumbnailFallback;

    /// <summary>True when the picture on screen is the kept copy rather than the asset's own
    /// original, so Save… saves that copy, not the original.</summary>
    [ObservableProperty] private bool _showsKeptCopy;

    /// <summary>What a video's still says about the video itself: in the backup, fetched from
    /// iCloud, only a kept copy of it, or not there at all.</summary>
    [ObservableProperty] private string _videoNoteText = VideoNote;

    /// <summary>Explain a <see cref="IsThumbnailFallback"/> picture instead of leaving the user
    /// to infer the degradation from a blur.</summary>
    [ObservableProperty] private string? _fallbackText;

    /// <summary>Nothing previewable at all for this item — not even a small blur of it.</summary>
    [ObservableProperty] private bool _noPreview;

    /// <summary>Set from the catalogue's own <see cref="LivePhotoPairing"/> link —
    /// never by guessing at file names from the image's path — so a photo that merely shares a
    /// file name with an unrelated video is not offered one as its Live Photo clip.</summary>
    [ObservableProperty] private string? _livePhotoText;

    /// <summary>True when <see cref="Current"/>'s original is on this PC: fetched from iCloud,
    /// never pulled off the iPhone by this catalogue. Drives the viewer's own link to the file,
    /// since Save… would otherwise just report that it is already saved there.</summary>
    [ObservableProperty] private bool _isFromICloud;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FromICloudLabel)),
     NotifyPropertyChangedFor(nameof(FromICloudPath))]
    private string? _fromICloudText;

    public string? FromICloudLabel => _fromICloud is { } original
        ? original.Fetched is { } fetched
            ? string.Create(CultureInfo.CurrentCulture,
                $"Original from iCloud · fetched {fetched.ToLocalTime():d}")
            : "Original from iCloud"
        : null;
    public string? FromICloudPath => _fromICloud?.Path;
    internal Func<PhotoAsset, FetchedOriginal?>? FromICloud { get; set; }

    /// <summary>
    /// The viewer's own note once the original is known to be on this PC. The path is part
    /// of the note since that is the one thing here the user can actually go and reveal.
    /// </summary>
    internal static string FromICloudNote(FetchedOriginal original) => original.Fetched is { } fetched
        ? string.Create(CultureInfo.CurrentCulture,
            $"Original from iCloud · fetched {fetched.ToLocalTime():d} · {original.Path}")
        : $"Original from iCloud · {original.Path}";

    /// <summary>
    /// ImageWidth, ImageHeight and ShowVideoNote are computed from Image, so they need raising by
    /// hand.
    /// </summary>
    partial void OnImageChanged(Bitmap? value)
    {
        OnPropertyChanged(nameof(ImageWidth));
        OnPropertyChanged(nameof(ImageHeight));
        OnPropertyChanged(nameof(ShowVideoNote));
    }

    /// <summary>Opens the file where it actually is: fetched into the library, never pulled
    /// off the iPhone by the catalogue.</summary>
    [RelayCommand]
    private async Task OpenFromICloudAsync()
    {
        if (_fromICloud is { } original && _openInWindows is not null)
            await _openInWindows(original.Path);
    }

    /// <summary>Shows the folder it is in instead, for when opening the file itself is not
    /// what is wanted.</summary>
    [RelayCommand]
    private async Task ShowFromICloudFolderAsync()
    {
        if (_fromICloud is { } original && _openInWindows is not null)
        {
            var folder = Path.GetDirectoryName(original.Path);
            // GetDirectoryName returns null or empty for a root path or a bare name, and nothing
            // is opened then.
            if (folder is { Length: > 0 })
                await _openInWindows(folder);
        }
    }

    /// <summary>"2 of 1,870". Never blank: the user is walking a list, and losing their place
    /// in it is the same confusion as losing their place entirely.</summary>
    [ObservableProperty] private string _positionText = string.Empty;

    /// <summary>Double-click zooms to 100% then fits. Clear when the shown tile changes.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ImageWidth)), NotifyPropertyChangedFor(nameof(ImageHeight)),
     NotifyPropertyChangedFor(nameof(ZoomText))]
    private bool _isZoomed;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ImageWidth)), NotifyPropertyChangedFor(nameof(ImageHeight)),
     NotifyPropertyChangedFor(nameof(ZoomText))]
    private double _zoom = 1;

    /// <summary>
    /// For example, a 2,560-pixel-wide bitmap at Zoom 0.5 is laid out 1,280 wide. With no image,
    /// the size is 0.
    /// </summary>
    public double ImageWidth => Image is { } image ? image.Size.Width * Zoom : 0;
    public double ImageHeight => Image is { } image ? image.Size.Height * Zoom : 0;
    /// <summary>
    /// Math.Round rounds a midpoint to even: Zoom 0.125 reads "12%", while 0.333 reads "33%".
    /// </summary>
    public string ZoomText => string.Create(CultureInfo.CurrentCulture, $"{Math.Round(Zoom * 100)}%");

    public void SetZoom(double zoom)
    {
        // For example, SetZoom(10) gives 8 (800%) and SetZoom(0.01) gives 0.05 (5%). Either way
        // the view becomes zoomed.
        Zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        IsZoomed = true;
    }

    public void ExitZoom() => IsZoomed = false;

    /// <summary>For the window title and any screen-reader label: what this picture is of.</summary>
    public string TitleText => Current?.Asset.FileName ?? string.Empty;

    /// <summary>
    /// Kind, capture time, and where it came from — restated here because this window is not
    /// over the grid: once it is open, the grid's tooltip is the kind of thing nobody sees.
    /// </summary>
    public string SubtitleText
    {
        get
        {
            var asset = Current?.Asset;
            if (asset is null)
                return string.Empty;

            var details = new List<string>();
            // A cached fallback names where it came from, so it is not passed off as the
            // photo's own original.
            if (asset.Recovery is { } recovery)
            {
                details.Add("Cached image · " + recovery.Description);
                details.Add(recovery.Domain + "/" + recovery.RelativePath);
                if (recovery.Modified is { } cached)
                    details.Add("File modified " + cached.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
            }
            if (asset.Taken is { } taken)
                details.Add(taken.ToLocalTime().ToString("f", CultureInfo.CurrentCulture));
            var place = PlaceText(asset);
            if (place is not null)
                details.Add(place);
            if (asset is { Width: > 0, Height: > 0 })
                details.Add(string.Create(CultureInfo.CurrentCulture, $"{asset.Width} × {asset.Height}"));
            if (asset.Kind == AssetKind.Video)
                details.Add(Current!.DurationText);
            return string.Join(" · ", details);
        }
    }

    /// <summary>"37.4224° N, 122.0841° W", or null when the asset has no location.</summary>
    internal static string? PlaceText(PhotoAsset asset)
    {
        if (asset is { Latitude: { } latitude, Longitude: { } longitude })
        {
            return string.Create(CultureInfo.CurrentCulture,
                $"{Math.Abs(latitude):0.0000}° {(latitude < 0 ? 'S' : 'N')}, {Math.Abs(longitude):0.0000}° " +
                $"{(longitude < 0 ? 'W' : 'E')}");
        }
        return null;
    }

    public bool IsVideo => Current?.Asset.Kind == AssetKind.Video;

    /// <summary>A video's still carries the same blurred-thumbnail note a photo does; show
    /// whichever of the two applies.</summary>
    public bool ShowVideoNote => IsVideo && Image is not null;

    public bool HasPrevious => _index > 0;
    /// <summary>
    /// The _index &gt;= 0 test covers the state before the first Show, when _index is -1. With
    /// 1,870 tiles, index 1,869 has no next.
    /// </summary>
    public bool HasNext => _index >= 0 && _index < _tiles.Count - 1;

    public static string FormatFallbackNote =>
        "Preview from the phone's own thumbnail — this PC can't show this photo at full quality. Save the photo to get the original, byte-exact.";
    public static string CloudFallbackNote =>
        "Preview from the phone's own thumbnail — the full photo is not in this backup. It was most likely in iCloud, not on the phone, when the backup was made.";
    public static string VideoNote =>
        "This is a still from the video. Use Save… to keep the video and watch it in your usual video player.";
    public static string SharedWithYouFallbackNote =>
        "Preview from the phone's own thumbnail — this was shared with you by someone else and is not part of the iPhone's own photo library. Its full photo is not where this backup keeps the library's photos.";
    public static string VideoSharedWithYouNote =>
        "This is a still from the video. It was shared with you by someone else and is not part of the iPhone's own photo library, and the video itself is not where this backup keeps the library's videos.";
    public static string VideoNotInBackupNote =>
        "This is a still from the video. The video itself is not in this backup. It was most likely in iCloud, not on the phone, when the backup was made.";
    public static string VideoKeptCopyNote =>
        "This is a still from the video. The video itself is not in this backup, but a copy the iPhone kept of it is: Save… saves that copy, not the original.";
    /// <summary>Named plainly rather than left to infer: a smaller pixel size is otherwise
    /// only explained by looking elsewhere.</summary>
    public static string KeptCopyNote(PixelSize? size) =>
        (size is { } pixels
            ? string.Create(CultureInfo.CurrentCulture, $"A copy the iPhone kept, {pixels.Width} × {pixels.Height}, not the original")
            : "A copy the iPhone kept, not the original") +
        ". The original is not in this backup: it was most likely in iCloud, not on the phone, when the backup was made. Save… saves this copy.";
    public static string NoPreviewNote =>
        "Nothing previewable is in the backup for this item — likely stored only in iCloud when the backup was made.";
    public string CurrentNoPreviewNote =>
        Current?.Asset is { Recovery: not null }
            ? "This cached file cannot be previewed on this PC. Save it to inspect the available bytes in another image viewer."
            : Current?.Asset.Home == PhotoHome.SharedWithYou
                ? "Nothing previewable was found in the backup for this item. It was shared with you by someone else and is not part of the iPhone's own photo library."
                : NoPreviewNote;

    /// <summary>
    /// <paramref name="tiles"/> is the whole gallery, in the order the grid was showing, so
    /// previous/next walk exactly what was on screen.
    /// </summary>
    public void Show(IReadOnlyList<TileViewModel> tiles, int index)
    {
        // An out-of-range index changes nothing: the gallery, position and open state stay as they
        // were.
        if (index < 0 || index >= tiles.Count) return;
        _tiles = tiles;
        _index = index;
        IsOpen = true;
        // Discarded on purpose: ShowCurrentAsync catches its own cancellation and clears IsLoading
        // in its finally.
        _ = ShowCurrentAsync();
    }

    /// <summary>
    /// While the viewer is open, [Escape] (and the Close button) close it rather than clearing
    /// the search box underneath, whose grid is not even on screen right now.
    /// </summary>
    [RelayCommand]
    private void Close()
    {
        IsOpen = false;
        // Cancelling here stops an in-flight load from setting Image after the window has closed.
        _load?.Cancel();
        Image = null;
        _ownedImage?.Dispose();
        _ownedImage = null;
    }

    [RelayCommand]
    private void Next()
    {
        if (!HasNext)
            return;
        _index++;
        _ = ShowCurrentAsync();
    }

    [RelayCommand]
    private void Previous()
    {
        if (!HasPrevious)
            return;
        _index--;
        _ = ShowCurrentAsync();
    }

    [RelayCommand]
    private void ToggleZoom()
    {
        // Zoomed goes back to fit; fit goes to 100%.
        if (IsZoomed)
        {
            IsZoomed = false;
            return;
        }
        SetZoom(1);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (_disposed || Current?.Asset is not { } asset)
            return;

        // Already on this PC: saving it again would pull it off the iPhone all over again,
        // so point at the file that is already there instead.
        if (_fromICloud is { } fetched)
        {
            _note(asset.FileName + " is already saved on this PC: its original was fetched from iCloud into " + fetched.Path + ".");
            await ShowFromICloudFolderAsync();
            return;
        }

        // Saving writes files, so it holds the same session work gate the other saves hold
        // while they write.
        using var lease = _work?.TryEnter();
        // When a scope exists but its gate is already held, the save is skipped. With no scope,
        // the save goes ahead without a gate, and the using over a null lease does nothing.
        if (_work is not null && lease is null)
            return;
        var token = _work?.CancellationToken ?? CancellationToken.None;

        // Taken before the first wait, so what is saved is what was found for the tile on
        // screen when Save… was pressed.
        var paired = _pairedVideo;
        var shownCopy = _keptCopy;
        try
        {
            var entry = await _session.Catalog.FindAsync(asset.Recovery?.Domain ?? "CameraRollDomain",
                asset.OriginalRelativePath, token);
            // This throws into the filtered catch below, where a cancelled session's save ends
            // quietly.
            token.ThrowIfCancellationRequested();
            if (_disposed)
                return;

            // Often there is no original at all. The copy iOS kept of the same photo, when it
            // kept one, is the closest thing this backup holds to the original, and is what
            // this saves instead, behind the one plain-language note that says so.
            if (entry is null && asset.Recovery is null)
            {
                // The copy already found for the tile on screen is reused, saving a second
                // provider query.
                entry = shownCopy ?? await FindKeptCopyAsync(asset, token);
                token.ThrowIfCancellationRequested();
                if (_disposed)
                    return;
                if (entry is not null)
                    _note(asset.FileName + " is not in this backup in full. Saving the copy the iPhone kept of it instead, " + entry.Name + ": that is not the original.");
            }

            if (entry is null)
            {
                _note(asset.Recovery is not null
                    ? "The cached file could not be found in this backup."
                    : asset.Home == PhotoHome.SharedWithYou
                    ? asset.FileName + " was shared with you by someone else and is not part of the iPhone's own photo library. Its full photo is not where this backup keeps the library's photos."
                    : asset.FileName + " is not in this backup — likely stored only in iCloud when the backup was made.");
                return;
            }

            var entries = new List<BackupEntry> { entry };
            // A Live Photo's motion clip goes with its picture: it is one item the caller
            // asked for, not a set of unrelated files.
            if (paired is not null)
                entries.Add(paired);
            // The dated save is used only for a library item with a capture time. Cached items and
            // undated ones go through the plain extract.
            if (_saveDated is { } save && asset is { Recovery: null, Taken: { } taken })
            {
                // Every item in this save is from this asset, so all of it is dated by the
                // asset's own capture time, exactly as the grid's Save Selected is for its alone.
                await save(_session, entries, Array.Empty<ExtractionProblem>(),
                    entries.ToDictionary(entry => entry.Id, _ => taken));
            }
            else
            {
                await _extract(entries);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The session's work was cancelled in the middle of a database read; a dialog
            // here would surface for a session that is already being torn down.
        }
    }

    private async Task ShowCurrentAsync()
    {
        // The previous load is cancelled before its source is replaced, and the new token is kept
        // in a local, so every later check in this method refers to this load even after another
        // one replaces _load.
        _load?.Cancel();
        _load?.Dispose();
        _load = new CancellationTokenSource();
        var token = _load.Token;

        // This method runs synchronously up to its first await, so Current, the position and these
        // resets are all in place when Show, Next or Previous returns.
        Current = _tiles[_index];
        PositionText = string.Create(CultureInfo.CurrentCulture, $"{_index + 1} of {_tiles.Count}");
        OnPropertyChanged(nameof(HasPrevious));
        OnPropertyChanged(nameof(HasNext));
        NextCommand.NotifyCanExecuteChanged();
        PreviousCommand.NotifyCanExecuteChanged();

        // Every piece of per-tile state is reset before the first await, so nothing from the
        // previous tile shows while this one loads.
        Image = null;
        _ownedImage?.Dispose();
        _ownedImage = null;
        IsThumbnailFallback = false;
        ShowsKeptCopy = false;
        FallbackText = null;
        NoPreview = false;
        LivePhotoText = null;
        VideoNoteText = VideoNote;
        IsZoomed = false;
        Zoom = 1;
        _pairedVideo = null;
        _keptCopy = null;
        // Cleared before FromICloudText for the same reason: the label and path raised by that
        // change must already read null.
        _fromICloud = null;
        IsFromICloud = false;
        FromICloudText = null;
        IsLoading = true;
        try
        {
            var asset = Current!.Asset;
            if (asset.Kind == AssetKind.Video)
            {
                var still = await _thumbnails.LoadAsync(asset.Recovery?.Domain ?? "CameraRollDomain",
                    asset.ThumbnailRelativePath, token, asset.Recovery is not null ? 256 : null).ConfigureAwait(true);
                if (token.IsCancellationRequested)
                    return;
                Image = still;
                NoPreview = still is null;
                // A cached video gets no catalogue lookup, so its note stays the plain VideoNote.
                if (asset.Recovery is not null)
                    return;

                // The still is no promise that the video itself is in the backup: find out
                // which it is, so the note under the still can say so.
                var entry = await CatalogTask.Run(cancellation => _session.Catalog.FindAsync(
                    "CameraRollDomain", asset.OriginalRelativePath, cancellation), token).ConfigureAwait(true);
                // iCloud is consulted only when the backup has no original, and a kept copy is
                // looked for only when neither exists.
                var fetched = entry is null ? FromICloud?.Invoke(asset) : null;
                var keptCopy = entry is null && fetched is null
                    ? await FindKeptCopyAsync(asset, token).ConfigureAwait(true)
                    : null;
                if (token.IsCancellationRequested)
                    return;
                _keptCopy = keptCopy;
                if (fetched is not null)
                    ShowFetched(fetched);
                // Precedence: original in backup, then fetched from iCloud, then kept copy, then
                // shared with you, then not in the backup.
                VideoNoteText = entry is not null
                    ? VideoNote
                    : fetched is not null
                        ? VideoFromICloudNote
                        : keptCopy is not null
                            ? VideoKeptCopyNote
                            : asset.Home == PhotoHome.SharedWithYou
                                ? VideoSharedWithYouNote
                                : VideoNotInBackupNote;
                return;
            }

            // Decoding runs on the thread pool, and ConfigureAwait(true) brings the result back to
            // the UI context before any observable property is set. If the token is already
            // cancelled, Task.Run throws OperationCanceledException, which the catch below
            // absorbs.
            var (bitmap, offerFetch) = await Task.Run(() => _decodeOriginal(asset, token), token).ConfigureAwait(true);
            // A bitmap that finishes after this load was cancelled is disposed here, so it is
            // neither leaked nor shown over the tile that replaced it.
            if (token.IsCancellationRequested)
            {
                bitmap?.Dispose();
                return;
            }
            // A fetched original is tried only when the backup has no original at all and the
            // asset is not a cached item.
            if (bitmap is null && offerFetch && asset.Recovery is null && FromICloud?.Invoke(asset) is { } fetchedOriginal)
            {
                ShowFetched(fetchedOriginal);
                // The pixel size is dropped here, because a fetched original carries no size note.
                bitmap = (await Task.Run(() => DecodeFileAsync(fetchedOriginal.Path, token), token).ConfigureAwait(true)).Bitmap;
                if (token.IsCancellationRequested)
                {
                    bitmap?.Dispose();
                    return;
                }
            }

            if (bitmap is not null)
            {
                Image = bitmap;
                _ownedImage = bitmap;
            }
            else if (_fromICloud is not null)
            {
                // Only the thumbnail can be shown here, but the original itself is on this PC.
                var thumb = await _thumbnails.LoadAsync("CameraRollDomain", asset.ThumbnailRelativePath,
                    token, null).ConfigureAwait(true);
                if (token.IsCancellationRequested)
                    return;
                Image = thumb;
                IsThumbnailFallback = thumb is not null;
                FallbackText = thumb is null ? null : FromICloudFallbackNote;
                NoPreview = thumb is null;
            }
            else
            {
                // The thumbnail is the last deliberate fallback, never a way to mark a full
                // original as failed.
                var thumb = await _thumbnails.LoadAsync(asset.Recovery?.Domain ?? "CameraRollDomain",
                    asset.ThumbnailRelativePath, token, asset.Recovery is not null ? 256 : null).ConfigureAwait(true);
                if (token.IsCancellationRequested)
                    return;
                Image = thumb;
                IsThumbnailFallback = thumb is not null;
                // Note precedence: a cached file first, then a failed decode of an original that
                // is present, then shared with you, then iCloud-only.
                FallbackText = thumb is null ? null : asset.Recovery is not null
                    ? "Preview of the surviving cache file; the original photo's quality is unknown."
                    : !offerFetch ? FormatFallbackNote
                    : asset.Home == PhotoHome.SharedWithYou ? SharedWithYouFallbackNote : CloudFallbackNote;
                NoPreview = thumb is null;
                // The kept copy, when found and decodable, replaces the thumbnail and its note;
                // when it is not, both stay as set above.
                if (offerFetch && asset.Recovery is null)
                {
                    await ShowKeptCopyAsync(asset, token).ConfigureAwait(true);
                    if (token.IsCancellationRequested)
                        return;
                }
            }

            // A Live Photo's still is the item being viewed — not a separate "entry" — so saving
            // it has to bring the video along, or it lands as a bare picture the user cannot
            // play. Same folder, same bare file name, ".MOV" — only when the
            // catalogue's own link says the two really are a pair.
            var pairedName = asset.LivePhotoPairing switch
            {
                LivePhotoPairing.PairedVideo => asset.PairedVideoRelativePath,
                LivePhotoPairing.SameStem => Path.ChangeExtension(asset.OriginalRelativePath, ".MOV"),
                _ => null
            };
            // The pair is looked up in CameraRollDomain whatever domain the asset came from.
            var pairedEntry = pairedName is null
                ? null
                : await CatalogTask.Run(cancellation => _session.Catalog.FindAsync(
                    "CameraRollDomain", pairedName, cancellation), token).ConfigureAwait(true);
            if (token.IsCancellationRequested)
                return;
            if (pairedEntry is not null)
            {
                _pairedVideo = pairedEntry;
                LivePhotoText = "Live Photo — saving it also saves the motion clip beside it.";
            }
            else if (_fromICloud is { LivePhotoVideoPath: not null })
            {
                LivePhotoText = "Live Photo — its video was fetched from iCloud too, and is beside the picture.";
            }
            // No paired video of its own in this backup, and none fetched from iCloud for it:
            // LivePhotoText stays null, so the note is simply not shown — a genuinely
            // still photo.
        }
        catch (OperationCanceledException)
        {
            // A walk past this tile while it was still decoding is the normal case — its own
            // picture lands for the tile that is shown now, a different one.
        }
        finally
        {
            // Only for whichever load is still current: one that was cancelled has handed the
            // loading indicator on to the load that replaced it already.
            if (!token.IsCancellationRequested)
                IsLoading = false;
        }
    }

    /// <summary>A video's still whose video is not in the backup but was fetched from iCloud
    /// onto this PC.</summary>
    public static string VideoFromICloudNote =>
        "This is a still from the video. The video itself is not in this backup, but Valdetec fetched it from iCloud and it is on this PC: Open plays it in your usual video player.";

    /// <summary>A still shown with <see cref="FromICloudNote"/> available rather than the usual
    /// "this is only a thumbnail of it" note — the full picture itself really is on this PC now,
    /// not merely on the phone behind that note.</summary>
    public static string FromICloudFallbackNote =>
        "Preview from the phone's own thumbnail — this PC can't show this photo at full quality. Its original, fetched from iCloud, is on this PC: Open shows it in your usual app.";

    private void ShowFetched(FetchedOriginal fetched)
    {
        // The field is set before FromICloudText, because setting that property is what raises
        // FromICloudLabel and FromICloudPath, and both read this field.
        _fromICloud = fetched;
        IsFromICloud = true;
        FromICloudText = FromICloudNote(fetched);
    }

    /// <summary>
    /// When the original is not in the backup but a copy the iPhone kept of it is, shows that
    /// copy instead of the thumbnail and says so (see <see cref="KeptCopyNote"/>). Quiet about
    /// failing: the thumbnail and its note stay as they were.
    /// </summary>
    private async Task ShowKeptCopyAsync(PhotoAsset asset, CancellationToken token)
    {
        // One catalogue pass (a handful of tiny rows, keyed) rather than a stored hint at
        // import: resolving which file is kept once per photo shown, instead of once per
        // library file at import just so photos can afford to carry a shortcut for it.
        var keptCopy = await FindKeptCopyAsync(asset, token).ConfigureAwait(true);
        // Returns when no copy exists, or when the tile has already moved on.
        if (keptCopy is not { } copy || token.IsCancellationRequested)
            return;
        // Stored before decoding, so Save… uses this copy even when it cannot be decoded for
        // display.
        _keptCopy = copy;
        var (kept, pixels) = await Task.Run(() => DecodeEntryAsync(copy, copy.Name, token), token).ConfigureAwait(true);
        if (token.IsCancellationRequested)
        {
            kept?.Dispose();
            return;
        }
        if (kept is not null)
        {
            Image = kept;
            _ownedImage = kept;
            NoPreview = false;
            // A kept copy also counts as a fallback picture. ShowsKeptCopy is what tells it apart
            // from the phone's thumbnail.
            IsThumbnailFallback = true;
            ShowsKeptCopy = true;
            FallbackText = KeptCopyNote(pixels);
        }
    }

    /// <summary>
    /// The copy the iPhone kept of a photo whose original is not in the backup, as the photos
    /// provider finds it. Null for a cached item, or when there is none.
    /// </summary>
    private async Task<BackupEntry?> FindKeptCopyAsync(PhotoAsset asset, CancellationToken cancellationToken)
    {
        if (asset.Recovery is not null)
            return null;
        var photos = _session.Categories.Find<IPhotosProvider>();
        // A session without a photos provider simply has no kept copies.
        if (photos is null)
            return null;
        try
        {
            return await CatalogTask.Run(
                cancellationToken => photos.FindKeptCopyAsync(asset, cancellationToken),
                cancellationToken).ConfigureAwait(true);
        }
        catch (BackupException)
        {
            // An unreadable metadata plist is already recorded somewhere visible by an ordinary
            // save/manifest pass; the viewer's original-photo note must not become the place
            // that turns that bounded metadata failure into an ugly query dialog.
            return null;
        }
    }

    /// <summary>
    /// Opens a photo's original from the backup and decodes it within the decoder budget.
    /// The returned flag is true only when the original is not in the backup at all, which is
    /// when a copy from iCloud or a kept copy is worth offering.
    /// </summary>
    private async Task<(Bitmap? Bitmap, bool OfferFetch)> DecodeOriginalAsync(PhotoAsset asset, CancellationToken cancellationToken)
    {
        try
        {
            if (await _session.Catalog.FindAsync(
                    asset.Recovery?.Domain ?? "CameraRollDomain", asset.OriginalRelativePath,
                    cancellationToken).ConfigureAwait(false) is not { } entry)
                return (null, true);
            // The name passed on decides the HEIF path by its extension. For HEIF it is the
            // original's relative path; otherwise it is the display file name.
            var fileName = IsHeif(asset.OriginalRelativePath) ? asset.OriginalRelativePath : asset.FileName;
            return ((await DecodeEntryAsync(entry, fileName, cancellationToken).ConfigureAwait(false)).Bitmap, false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // Any other failure gives OfferFetch false: the original exists but cannot be shown,
            // so no iCloud copy or kept copy is offered, and FormatFallbackNote applies.
            return (null, false);
        }
    }

    /// <summary>
    /// Reads a catalogued file into memory within the byte budget and decodes it. A HEIF file
    /// is only read when the HEIF codec is there to decode it.
    /// </summary>
    private async Task<(Bitmap? Bitmap, PixelSize? Pixels)> DecodeEntryAsync(BackupEntry entry, string name,
        CancellationToken cancellationToken)
    {
        try
        {
            var heif = IsHeif(name);
            // Both limits are checked before any bytes are read: an entry over 256 MiB, or a HEIF
            // file with no codec to decode it, is never copied into memory.
            if (entry.Size > MaxDecodeBytes || (heif && !_canDecodeHeif()))
                return (null, null);
            // Only the compressed size is checked here; the decoded size is checked before
            // the full decode.
            using var buffer = new MemoryStream();
            var source = await _session.Files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
            await using (source.ConfigureAwait(false))
                await source.CopyToAsync(buffer, 1024 * 1024, cancellationToken).ConfigureAwait(false);
            return await DecodeBufferAsync(buffer, name, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return (null, null);
        }
    }

    /// <summary>The same for a local file: an original fetched from iCloud onto this PC.</summary>
    private async Task<(Bitmap? Bitmap, PixelSize? Pixels)> DecodeFileAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            var heif = IsHeif(path);
            var file = new FileInfo(path);
            if (!file.Exists || file.Length > MaxDecodeBytes || (heif && !_canDecodeHeif()))
                return (null, null);
            // The cast cannot overflow here, because a Length above MaxDecodeBytes (268,435,456)
            // has already returned.
            using var buffer = new MemoryStream(checked((int)file.Length));
            // Opened for async reads and shared for reading, so another app holding the file open
            // for reading does not block the preview.
            var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, true);
            await using (source.ConfigureAwait(false))
                await source.CopyToAsync(buffer, 1024 * 1024, cancellationToken).ConfigureAwait(false);
            return await DecodeBufferAsync(buffer, path, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return (null, null);
        }
    }

    /// <summary>Shared by catalogue extraction and local fetched-original preview, so both use the
    /// same cancellation, metadata and bounded-decode path.</summary>
    private async Task<(Bitmap? Bitmap, PixelSize? Pixels)> DecodeBufferAsync(MemoryStream buffer, string name,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var heif = IsHeif(name);
        // The header size is read only for non-HEIF files, so a HEIF kept copy gets the
        // KeptCopyNote wording without pixel dimensions.
        var pixels = heif ? null : ReadPixelSize(buffer);
        var image = heif
            ? await _images.DecodeAsync(Path.GetFileName(name),
                new ReadOnlyMemory<byte>(buffer.GetBuffer(), 0, checked((int)buffer.Length)),
                DecodeTargetWidth, cancellationToken).ConfigureAwait(false)
            : DecodeBounded(buffer);
        if (cancellationToken.IsCancellationRequested)
        {
            image?.Dispose();
            cancellationToken.ThrowIfCancellationRequested();
        }
        // Pixels are reported only with a decoded image, so a failed decode never carries a size
        // into KeptCopyNote.
        return (image, image is null ? null : pixels);
    }

    /// <summary>Header-read width/height, null for anything unreadable.</summary>
    private static PixelSize? ReadPixelSize(MemoryStream buffer)
    {
        // CreateCopy copies the bytes, leaving the buffer and its position as they were.
        using var data = SkiaSharp.SKData.CreateCopy(buffer.GetBuffer().AsSpan(0, checked((int)buffer.Length)));
        using var codec = SkiaSharp.SKCodec.Create(data);
        return codec?.Info is { Width: > 0, Height: > 0 } info ? new PixelSize(info.Width, info.Height) : null;
    }

    internal static Bitmap? DecodeBounded(MemoryStream buffer)
    {
        SkiaSharp.SKImageInfo info;
        // TryGetBuffer avoids a copy when the stream exposes its array; otherwise ToArray supplies
        // one.
        using (var data = SkiaSharp.SKData.CreateCopy(buffer.TryGetBuffer(out var segment)
            ? segment.AsSpan() : buffer.ToArray()))
        {
            using var codec = SkiaSharp.SKCodec.Create(data);
            if (codec is null)
                return null;
            info = codec.Info;
        }
        // Width and height are multiplied as long: 50,000 × 50,000 is 2,500,000,000, past int's
        // range. The limit is inclusive: 8,000 × 8,000 = 64,000,000 passes, 8,001 × 8,000 is
        // refused before any pixels are decoded.
        if (info.Width <= 0 || info.Height <= 0
            || (long)info.Width * info.Height > MaxDecodePixels)
            return null;
        // CopyToAsync and the header read leave the stream at its end, and Bitmap reads from the
        // current position, so without this rewind the full decode would see no bytes.
        buffer.Position = 0;

        // Anything wider than DecodeTargetWidth is scaled down as it decodes; anything
        // narrower decodes at its own size.
        return info.Width <= DecodeTargetWidth ? new Bitmap(buffer)
            : Bitmap.DecodeToWidth(buffer, DecodeTargetWidth, BitmapInterpolationMode.HighQuality);
    }

    private static bool IsHeif(string fileName)
    {
        var extension = Path.GetExtension(fileName);
        // Matched case-insensitively, so "IMG_0001.HEIC" counts. Only the final extension is
        // looked at: "a.heic.jpg" does not.
        return extension.Equals(".heic", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".heif", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".hif", StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose()
    {
        // Set first, so a save still awaiting a catalogue read sees it and returns before writing
        // anything.
        _disposed = true;
        _load?.Cancel();
        _load?.Dispose();
    }
}
