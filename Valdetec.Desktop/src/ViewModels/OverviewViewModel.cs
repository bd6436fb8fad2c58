/*
 * Backs a backup's overview page. It shows the device and iOS details, the encryption and
 * remembered-password state, completeness and warnings, a hero picture, and file totals with a
 * storage breakdown. Index progress arrives through ShowIndexPending, ShowIndexFailed and
 * WatchPreparation. ShowPreparation redraws that progress from the shared _indexPending,
 * _preparation and _settledIndexSource fields. LoadAsync then reads the catalog stats, settles the
 * texts and builds the storage rows, which BuildShares turns into a proportional bar. For the
 * hero, LoadBackgroundAsync looks for a Lock Screen image first, and LoadHeroAsync falls back to
 * recent photos only when no artwork is present yet.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Collections;
using Avalonia.Media.Imaging;
using Valdetec.Core.Backups;
using Valdetec.Core.Categories;
using Valdetec.Core.Catalog;
using Valdetec.Desktop.Controls;
using Valdetec.Desktop.Services;
using Valdetec.Core.Sessions;

namespace Valdetec.Desktop.ViewModels;

public sealed partial class OverviewViewModel : SessionPageViewModel
{
    /// <summary>
    /// Upper size limit for reading a photo's original file when neither its thumbnail nor a phone
    /// preview decodes: 12 × 1024 × 1024 = 12,582,912 bytes.
    /// </summary>
    private const long MaximumHeroOriginalBytes = 12L * 1024 * 1024;
    /// <summary>
    /// Upper size limit for the Lock Screen image files: 32 × 1024 × 1024 = 33,554,432 bytes.
    /// </summary>
    private const long MaximumLockBackgroundBytes = 32L * 1024 * 1024;
    private readonly BackupSession _session;
    /// <summary>
    /// Kept so ForgetPasswordAsync can remove its fingerprint from the store. PasswordChanged
    /// replaces it.
    /// </summary>
    private PasswordMemory? _rememberedPassword;
    /// <summary>
    /// Custom encryption text used only when a password change left nothing remembered. It is
    /// cleared when a password is remembered.
    /// </summary>
    private string? _passwordNote;
    public IReadOnlyList<SessionNavItemViewModel> Categories { get; internal set; } = Array.Empty<SessionNavItemViewModel>();
    public double HeroHeight { get; } = 300;
    public AvaloniaList<Bitmap> HeroImages { get; } = [];
    public AvaloniaList<StorageSlice> Storage { get; } = [];
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasStorageShares))]
    private IReadOnlyList<ShareSegment> storageShares = Array.Empty<ShareSegment>();
    [ObservableProperty] private string fileCountText = "Counting files…";
    [ObservableProperty] private string totalSizeText = "Adding up…";
    [ObservableProperty] private string indexSourceText = string.Empty;
    /// <summary>
    /// Text for IndexSourceText once indexing is no longer pending. LoadAsync or ShowIndexFailed
    /// sets it.
    /// </summary>
    private string _settledIndexSource = string.Empty;
    /// <summary>
    /// True from ShowIndexPending until LoadAsync or ShowIndexFailed. It picks which progress texts
    /// ShowPreparation writes and keeps the Changed handler attached.
    /// </summary>
    private bool _indexPending;
    /// <summary>
    /// Starts true, so a waiting message shows until LoadAsync has built the storage rows or
    /// indexing fails.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(StorageStatusText))][NotifyPropertyChangedFor(nameof(HasStorageStatus))] private bool isTotalsPending = true;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(StorageStatusText))][NotifyPropertyChangedFor(nameof(HasStorageStatus))] private bool isLoadingSavedIndex;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(StorageStatusText))][NotifyPropertyChangedFor(nameof(HasStorageStatus))] private bool isTotalsFailed;
    /// <summary>
    /// The Lock Screen bitmap. When it is set, it replaces the photo mosaic and the placeholder.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasHeroBackground))][NotifyPropertyChangedFor(nameof(HasHeroArtwork))][NotifyPropertyChangedFor(nameof(HasPhotoMosaic))][NotifyPropertyChangedFor(nameof(ShowHeroPlaceholder))][NotifyPropertyChangedFor(nameof(HeroMediaText))] private Bitmap? heroBackground;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HeroMediaText))] private bool isHeroDiscoveryComplete;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(EncryptionText))] private bool isPasswordRemembered;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(EncryptionText))] private bool passwordForgotten;
    public static string PasswordStorageNote => "Kept only on this PC, encrypted with your Windows sign-in. Anyone who can sign in as you could open this backup.";
    private Func<BackupEntry, Task>? _exploreSpace;
    private SessionPreparation? _preparation;

    public OverviewViewModel(BackupSession session, PasswordMemory? rememberedPassword = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        _session = session;
        _rememberedPassword = rememberedPassword;
        // True only when the caller passed a remembered password.
        IsPasswordRemembered = rememberedPassword is not null;
        Check = new(session);
        Photos = new(session.Descriptor.Date);
    }
    public BackupCheckViewModel Check { get; }
    public PhotoCompletenessViewModel Photos { get; }
    public bool HasCategories => Categories.Count > 0;
    public BackupDescriptor Descriptor => _session.Descriptor;
    public string DeviceName => Descriptor.Device.DisplayLabel;
    public string ModelText => Descriptor.Device.ModelName ?? Descriptor.Device.ProductType ?? "Unknown model";
    /// <summary>
    /// For example, version 17.2 with build 21C62 gives "iOS 17.2 (21C62)". Without a build it
    /// gives just "iOS 17.2".
    /// </summary>
    public string SystemText => Descriptor.Device.ProductVersion is { } version
        ? "iOS " + version + (Descriptor.Device.BuildVersion is { } build ? " (" + build + ")" : string.Empty)
        : "Unknown iOS version";
    public string SerialText => Descriptor.Device.SerialNumber ?? "—";
    public string UdidText => Descriptor.Device.Udid ?? "—";
    public string DateText => SizeFormat.DateTime(Descriptor.Date);
    /// <summary>
    /// "h:mm" is a 12-hour clock without AM or PM, so 14:05 local time shows as "2:05".
    /// </summary>
    public string HeroClockText => Descriptor.Date is { } date
        ? date.ToLocalTime().ToString("h:mm", System.Globalization.CultureInfo.CurrentCulture)
        : string.Empty;
    private LogicalViewport HeroViewport => DeviceLogicalViewports.Select(Descriptor.Device.ProductType, new(393, 852, 59, 34), Descriptor.Device.ModelName);
    /// <summary>
    /// Scales the fixed 300 height by the viewport's aspect ratio, clamps it to 104–150 and rounds
    /// it. For a 393 by 852 viewport, 300 × 393 / 852 ≈ 138.4, which becomes 138.
    /// </summary>
    public double HeroWidth => Math.Round(Math.Clamp(HeroHeight * HeroViewport.Width / HeroViewport.Height, 104, 150));
    /// <summary>
    /// A top inset of 59 or more means a Dynamic Island. From 21 to 58 means a notch, and 20 or
    /// less means neither.
    /// </summary>
    public bool HeroHasDynamicIsland => HeroViewport.SafeTop >= 59;
    public bool HeroHasNotch => HeroViewport.SafeTop is > 20 and < 59;
    public bool HeroHasHomeIndicator => HeroViewport.SafeBottom > 0;
    public bool HasHeroImages => HeroImages.Count > 0;
    public bool HasHeroBackground => HeroBackground is not null;
    public bool HasHeroArtwork => HasHeroBackground || HasHeroImages;
    /// <summary>
    /// The mosaic appears only when there are photos and no Lock Screen image.
    /// </summary>
    public bool HasPhotoMosaic => !HasHeroBackground && HasHeroImages;
    public bool ShowHeroPlaceholder => !HasHeroBackground && !HasHeroImages;
    /// <summary>
    /// The checks run in order: background, then photos, then whether discovery has finished.
    /// Anything else shows the loading text.
    /// </summary>
    public string HeroMediaText => HasHeroBackground ? "Lock Screen photo from this backup"
        : HasHeroImages ? "No Lock Screen photo in this backup. Showing recent photos instead."
        : IsHeroDiscoveryComplete ? "No Lock Screen photo or recent photos to show from this backup."
        : "Loading the Lock Screen photo from this backup…";
    public string FolderText => Descriptor.Location.Root;
    /// <summary>
    /// A remembered password wins. After that comes a note from a password change, and then the
    /// forgotten or not-stored wording.
    /// </summary>
    public string EncryptionText => Descriptor.IsEncrypted ? IsPasswordRemembered ? "Encrypted — unlocked with the password remembered on this PC" : _passwordNote
        ?? (PasswordForgotten ? "Encrypted — password forgotten; you will be asked for it next time" : "Encrypted — unlocked while this backup is open (your password is not stored)") : "Not encrypted";
    public bool CanChangePassword => Descriptor.IsEncrypted && Descriptor.Format != BackupFormat.LegacyMbdb;
    public string? PasswordChangeUnavailableText => Descriptor.IsEncrypted && !CanChangePassword ? "Valdetec can't change the password of a backup made by iOS 9 or earlier." : null;
    /// <summary>
    /// Exposes the fingerprint only while remembered, so it reads null after ForgetPasswordAsync.
    /// </summary>
    internal string? RememberedPasswordKey => IsPasswordRemembered ? _rememberedPassword?.Fingerprint : null;
    /// <summary>
    /// A note is required even when a password is remembered, but it is kept only when nothing is
    /// remembered.
    /// </summary>
    internal void PasswordChanged(PasswordMemory? remembered, string note)
    {
        ArgumentException.ThrowIfNullOrEmpty(note);
        _rememberedPassword = remembered;
        _passwordNote = remembered is null ? note : null;
        PasswordForgotten = false;
        IsPasswordRemembered = remembered is not null;
        // Raised explicitly because _passwordNote is a plain field, and both flags may already
        // hold their new values, in which case their setters raise nothing.
        OnPropertyChanged(nameof(EncryptionText));
    }
    /// <summary>
    /// Does nothing when no password was ever remembered.
    /// </summary>
    [RelayCommand] private async Task ForgetPasswordAsync()
    {
        if (_rememberedPassword is null) return;
        // The store entry is removed before the flags flip. If RemoveAsync throws, the page still
        // shows the password as remembered.
        await _rememberedPassword.Store.RemoveAsync(_rememberedPassword.Fingerprint, CancellationToken.None);
        IsPasswordRemembered = false;
        PasswordForgotten = true;
    }
    public FluentIcons.Common.Symbol EncryptionSymbol => Descriptor.IsEncrypted ? FluentIcons.Common.Symbol.LockClosed : FluentIcons.Common.Symbol.LockOpen;
    public string CompletenessText => Descriptor.Completion switch
    {
        BackupCompletion.Finished => "This backup finished normally",
        BackupCompletion.NotFinished => "This backup didn't finish, so some files may be missing. Connect the iPhone and back it up again to get a complete copy.",
        _ => "Valdetec couldn't find a readable record of whether this backup finished, so some files may be missing."
    };
    public string IncompleteTitle => Descriptor.Completion != BackupCompletion.Unknown ? "This backup is incomplete" : "This backup may be incomplete";
    public bool IsIncomplete => !Descriptor.IsComplete;
    /// <summary>
    /// A new array is built on each read.
    /// </summary>
    public IReadOnlyList<BackupWarning> Warnings => Descriptor.Warnings.ToArray();
    /// <summary>
    /// Warnings copies the list into a new array, so every HasWarnings read allocates one.
    /// </summary>
    public bool HasWarnings => Warnings.Count > 0;
    public string AppCountText => SizeFormat.Count(_session.Apps.Apps.Count) + " apps";
    public bool HasStorageShares => StorageShares.Count > 0;
    public bool CanExploreSpace => ExploreSpace is not null;
    public OlderBackupsViewModel? Older { get; internal set; }
    internal Func<BackupEntry, Task>? ExploreSpace { get => _exploreSpace; set { _exploreSpace = value; OnPropertyChanged(nameof(CanExploreSpace)); } }
    /// <summary>
    /// A null slice passes a null entry to the callback. With no callback set, the command
    /// completes at once.
    /// </summary>
    [RelayCommand] private Task ExploreSpaceAsync(StorageSlice? slice) => ExploreSpace?.Invoke(slice?.Entry) ?? Task.CompletedTask;
    /// <summary>
    /// Failure takes priority. Once totals are no longer pending the text is null. Otherwise it
    /// says whether a saved index is loading or files are being counted.
    /// </summary>
    public string? StorageStatusText => IsTotalsFailed ? "Not available: Valdetec couldn't finish listing every file in this backup."
        : !IsTotalsPending ? null
        : IsLoadingSavedIndex ? "Shown as soon as the file index saved on this PC has loaded."
        : "Shown once Valdetec has counted the files. This wait happens on the first open only.";
    public bool HasStorageStatus => StorageStatusText is not null;
    public static string ReadOnlyNotice => "Valdetec only reads this backup. Nothing in it is ever changed.";
    /// <summary>
    /// Marks the index as pending and redraws at once, even if no preparation is being watched yet.
    /// </summary>
    internal void ShowIndexPending()
    {
        _indexPending = true;
        IsTotalsPending = true;
        ShowPreparation();
    }

    /// <summary>
    /// Ends the pending state for good. The failure texts and the settled source are written before
    /// the redraw so that ShowPreparation picks them up.
    /// </summary>
    internal void ShowIndexFailed()
    {
        _indexPending = false;
        IsLoadingSavedIndex = false;
        FileCountText = "Not available: Valdetec couldn't finish listing every file";
        TotalSizeText = "Not available";
        IsTotalsPending = false;
        IsTotalsFailed = true;
        _settledIndexSource = "Valdetec couldn't finish listing every file, so File System may be incomplete. Messages, Photos and the other categories still work.";
        ShowPreparation();
    }

    /// <summary>
    /// Only the first preparation is accepted, and later calls are ignored. If it has already
    /// finished, it is stored without subscribing or redrawing.
    /// </summary>
    internal void WatchPreparation(SessionPreparation preparation)
    {
        ArgumentNullException.ThrowIfNull(preparation);
        if (_preparation is not null) return;
        _preparation = preparation;
        if (IsPreparationOver(preparation)) return;
        preparation.Changed += OnPreparationChanged;
        ShowPreparation();
    }

    /// <summary>
    /// Finished means no file list is pending and neither progress object remains.
    /// </summary>
    private static bool IsPreparationOver(SessionPreparation preparation) =>
        !preparation.IsFileListPending && preparation.FileList is null && preparation.FileIndex is null;

    private void OnPreparationChanged(object? sender, EventArgs e)
    {
        // Changed may be raised off the UI thread, and the bound properties must be set on it.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            ShowPreparation();
        else Avalonia.Threading.Dispatcher.UIThread.Post(ShowPreparation);
    }

    private void ShowPreparation()
    {
        var preparation = _preparation;
        var files = preparation?.FileList;
        var index = preparation?.FileIndex;
        // True while pending when an index progress exists but is not being built. This means the
        // index saved on this PC is loading.
        var loadingIndex = _indexPending && index is not null && preparation?.IsIndexBeingBuilt == false;
        IsLoadingSavedIndex = loadingIndex;
        // The count and size texts change only while pending. After LoadAsync or ShowIndexFailed,
        // their final values stay.
        if (_indexPending)
        {
            if (files is not null)
            {
                FileCountText = DescribeStep(files);
                TotalSizeText = loadingIndex ? "Adding up…" : "Worked out when the count finishes";
            }
            else if (loadingIndex)
            {
                FileCountText = "Counting files…";
                TotalSizeText = "Adding up…";
            }
            else
            {
                // A running count is shown only once at least one file has been counted.
                var count = index is not null && index.Done > 0 ? index : null;
                FileCountText = count is null ? "Counting files (first open only; usually under a minute)" : "Counting files: " + SizeFormat.Count(count.Done) + " so far (first open only)";
                TotalSizeText = "Worked out when the count finishes";
            }
        }
        // File-list progress wins. Otherwise it shows a pending message, or the settled source
        // when nothing is pending.
        IndexSourceText = files is not null ? DescribeStep(files)
            : _indexPending ? loadingIndex ? "Loading the file index saved on this PC…" : "Still listing every file in the background. The categories on the left are ready now."
            : _settledIndexSource;
        // The handler stays attached while pending, even if the preparation has finished. Once
        // pending ends, the next redraw after completion detaches it.
        if (preparation is not null && !_indexPending && IsPreparationOver(preparation))
            preparation.Changed -= OnPreparationChanged;
    }

    /// <summary>
    /// Shows byte progress only for byte-based steps with a positive total, as in "Description:
    /// done of total". Other steps show the description followed by an ellipsis.
    /// </summary>
    private static string DescribeStep(BackupReadStep? step) => step is not null && step.IsBytes && step.Total > 0
        ? $"{step.Description}: {SizeFormat.Bytes(step.Done)} of {SizeFormat.Bytes(step.Total)}"
        : step.Description + "…";

    /// <summary>
    /// Reads the stats, writes the totals, settles the source text, ends the pending state and
    /// redraws. It then builds storage, and only after that clears IsTotalsPending, so the status
    /// message lasts until the storage rows exist.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        var stats = await CatalogTask.Run(token => _session.Catalog.GetStatsAsync(token), cancellationToken);
        FileCountText = SizeFormat.Count(stats.FileCount) + " files in " + SizeFormat.Count(stats.DirectoryCount) + " folders";
        Check.UpdateEstimate(stats.FileCount);
        TotalSizeText = SizeFormat.Bytes(stats.TotalBytes);
        // The checks run in order: catalog still building folders, then opened from the persistent
        // cache, then a saved index (encrypted or not), then an index kept only in memory.
        _settledIndexSource = _session.Catalog is IProgressiveBackupCatalog { IsReady: false }
            ? "Every file is counted. Still putting together the folder list for File System."
            : stats.FromPersistentCache ? "Opened quickly using the file list Valdetec saved on this PC"
            : _session.IndexIsPersistent ? Descriptor.IsEncrypted ? "File list saved on this PC, encrypted, so this backup opens faster next time" : "File list saved on this PC, so this backup opens faster next time"
            : "File list kept only while this backup is open; it is built again next time";
        _indexPending = false;
        ShowPreparation();
        await LoadStorageAsync(stats.TotalBytes, cancellationToken);
        IsTotalsPending = false;
    }
    internal async Task LoadBackgroundAsync(ThumbnailLoader thumbnails, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(thumbnails);
        // Skips the work if a background is already shown.
        if (HeroBackground is not null) return;
        // This system file is often much larger than the device screen, but it is decoded
        // directly to the cover's logical height instead of being decoded at source size.
        string[] paths = ["Library/SpringBoard/LockBackground.cpbitmap", "Library/SpringBoard/OriginalLockBackground.cpbitmap"];
        foreach (var path in paths)
        {
            // Decodes to the 300-pixel hero height within the 32 MiB limit.
            var background = await thumbnails.LoadBoundedAsync("HomeDomain", path, MaximumLockBackgroundBytes, cancellationToken, (int?)HeroHeight);
            // If neither file decodes, discovery stays incomplete here. LoadHeroAsync or
            // CompleteHeroDiscovery finishes it.
            if (background is not null)
            {
                HeroBackground = background;
                IsHeroDiscoveryComplete = true;
                return;
            }
        }
    }
    internal async Task LoadHeroAsync(IPhotosProvider photos, ThumbnailLoader thumbnails, CancellationToken cancellationToken)
    {
        // Existing artwork ends discovery without listing photos.
        if (HeroBackground is not null || HeroImages.Count > 0) { IsHeroDiscoveryComplete = true; return; }
        // Reads one page of up to 32 library assets, without counts.
        var firstPage = await CatalogTask.Run(token => photos.ListAssetPageWithoutCountsAsync(new(PhotoScope.Library), null, 32, token), cancellationToken);
        var firstPhotos = firstPage.Assets.Where(asset => asset.Kind == AssetKind.Photo).ToArray();
        // Non-PNG photos are preferred. If every photo is a PNG, they are all kept, and at most 8
        // are used.
        var visible = firstPhotos.Where(asset => !asset.FileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase)).ToArray();
        var candidates = (visible.Length > 0 ? visible : firstPhotos).Take(8).ToArray();
        if (candidates.Length == 0) { IsHeroDiscoveryComplete = true; return; }
        // Thumbnails decode in parallel at 160 pixels. Failures then retry one by one, first with
        // a phone preview and then with the original file within the 12 MiB limit.
        var decoded = await Task.WhenAll(candidates.Select(asset => thumbnails.LoadAsync("CameraRollDomain", asset.ThumbnailRelativePath, cancellationToken, 160)));
        for (var index = 0; index < candidates.Length; index++)
            if (decoded[index] is null)
            {
                var asset = candidates[index];
                decoded[index] = await thumbnails.LoadPhonePreviewAsync(asset.FileName, cancellationToken, 160) ?? await thumbnails.LoadBoundedAsync("CameraRollDomain", asset.OriginalRelativePath, MaximumHeroOriginalBytes, cancellationToken, 160);
            }
        // Entries that still failed are null and are dropped here. The rest keep their listing
        // order.
        foreach (var item in decoded.OfType<Bitmap>()) HeroImages.Add(item);
        // HeroImages is a plain collection, so every property derived from it is raised by hand.
        OnPropertyChanged(nameof(HasHeroImages));
        OnPropertyChanged(nameof(HasHeroArtwork));
        OnPropertyChanged(nameof(HasPhotoMosaic));
        OnPropertyChanged(nameof(ShowHeroPlaceholder));
        OnPropertyChanged(nameof(HeroMediaText));
        IsHeroDiscoveryComplete = true;
    }
    internal void CompleteHeroDiscovery() => IsHeroDiscoveryComplete = true;
    /// <summary>
    /// Lists up to 64 of the root's largest children. Each directory expands into its 12 largest
    /// children as app slices, and top-level files with data become their own slices.
    /// </summary>
    private async Task LoadStorageAsync(long totalBytes, CancellationToken cancellationToken)
    {
        var slices = new List<StorageSlice>();
        var children = await CatalogTask.Run(token => _session.Catalog.ListChildrenAsync(_session.Catalog.Root.Id, new(SortKey.Size, true, true, 0, 64), token), cancellationToken);
        foreach (var entry in children.Entries)
        {
            if (entry.Kind == NodeKind.Directory)
            {
                var files = await CatalogTask.Run(token => _session.Catalog.ListChildrenAsync(entry.Id, new(SortKey.Size, true, true, 0, 12), token), cancellationToken);
                foreach (var appFile in files.Entries.Where(m => m.Size > 0)) slices.Add(AppSlice(appFile));
            }
            else if (entry.Size > 0) slices.Add(new(entry.Name, entry.Size, entry.FileCount, 0, null, 0, null, entry));
        }
        // The largest slice is the reference for Share. It is 1 when there are no slices, so no
        // division by zero occurs.
        var largest = slices.Count == 0 ? 1 : slices.Max(s => s.Bytes);
        Storage.Clear();
        // Keeps the 15 largest slices. Share is relative to the largest, and OfTotal is capped at
        // 1. Only the first SeriesCount rows get a colour. For example, 2 GB with a 4 GB largest
        // slice and a 10 GB total gives Share 0.5 and OfTotal 0.2.
        Storage.AddRange(slices.OrderByDescending(s => s.Bytes).Take(15).Select((s, index) => s with { Share = (double)s.Bytes / largest, OfTotal = totalBytes > 0 ? Math.Min(1, (double)s.Bytes / totalBytes) : 0, Fill = index < CategoryPalette.SeriesCount ? CategoryPalette.Series(index) : null }));
        // When the total is known but no slice was found, one full-width "All files" row stands
        // in.
        if (totalBytes > 0 && Storage.Count == 0) Storage.Add(new("All files", totalBytes, 0, 1, null, 1, CategoryPalette.Series(0), null));
        StorageShares = BuildShares(Storage);
    }

    /// <summary>
    /// Only coloured rows with a positive OfTotal become segments, each capped so the sum never
    /// passes 1. For example, 0.5, 0.3 and 0.3 give 0.5, 0.3 and 0.2. For 0.4 and 0.3, a 0.3
    /// "Everything else" segment is added.
    /// </summary>
    internal static IReadOnlyList<ShareSegment> BuildShares(IReadOnlyList<StorageSlice> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var result = new List<ShareSegment>();
        var used = 0.0;
        foreach (var row in rows.Where(row => row.Fill is not null && row.OfTotal > 0))
        {
            var share = Math.Min(row.OfTotal, 1 - used);
            // Stops once the bar is full. Rows after that get no segment.
            if (share <= 0) break;
            result.Add(new ShareSegment(share, row.Colour, row.Name));
            used += share;
        }
        // The 0.999 threshold skips a sliver left over by floating-point rounding. No remainder is
        // added when there are no segments.
        if (result.Count > 0 && used < 0.999)
            result.Add(new ShareSegment(1 - used, CategoryPalette.SeriesRemainder, "Everything else"));
        return result;
    }

    /// <summary>
    /// Uses the app's label when it differs from the folder name, ignoring case, and also passes
    /// the folder name along. Otherwise the folder name alone is used.
    /// </summary>
    private StorageSlice AppSlice(BackupEntry entry)
    {
        var app = _session.Apps.Find(entry.Name);
        return app is not null && !string.Equals(app.Label, entry.Name, StringComparison.OrdinalIgnoreCase)
            ? new(app.Label, entry.Size, entry.FileCount, 0, entry.Name, 0, null, entry)
            : new(entry.Name, entry.Size, entry.FileCount, 0, null, 0, null, entry);
    }
}
