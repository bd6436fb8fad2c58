/*
 * Backs one messenger app's row and source screen for a backup. It turns the adapter's probe
 * result and the app's experience profile into status text, visibility flags, accent brushes and
 * an icon. It also loads attachment and media previews on demand. A preview is looked up through
 * the adapter first, then through the backup catalog and file system when both were supplied, and
 * for HEIF photos optionally through a phone thumbnail. Every preview stream read is capped at 32
 * MiB. The icon is decoded the first time it is read, a recovered theme can be swapped in later
 * with change notifications, and Dispose releases the decoded icon.
 */
using System.IO;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Valdetec.Core.Backups;
using Valdetec.Core.Catalog;
using Valdetec.Core.Files;
using Valdetec.Core.Messaging;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

public sealed class MessengerSourceViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// 32 × 1024 × 1024 = 33,554,432 bytes. It is checked against a catalog entry's recorded size
    /// before the file is opened, and again against the bytes actually read.
    /// </summary>
    private const int MaxPreviewBytes = 32 * 1024 * 1024;
    private readonly InstalledApp? _installed;
    private readonly IImageDecoder _images;
    private readonly IBackupCatalog? _catalog;
    private readonly IBackupFileSystem? _files;
    private Bitmap? _icon;
    /// <summary>
    /// Set on the first read of Icon so the decode starts at most once. It stays set even when
    /// decoding yields nothing, so a failed icon is not retried.
    /// </summary>
    private bool _iconQueued;

    public MessengerSourceViewModel(
        IMessengerAdapter adapter,
        MessengerProbeResult probe,
        AppExperienceProfile profile,
        InstalledApp? installed,
        ExperienceTheme? recoveredTheme = null,
        string? recoveredThemeSource = null,
        IImageDecoder? images = null,
        IBackupCatalog? catalog = null,
        IBackupFileSystem? files = null)
    {
        Adapter = adapter;
        Probe = probe;
        Profile = profile;
        RecoveredTheme = recoveredTheme;
        RecoveredThemeSource = recoveredThemeSource;
        _installed = installed;
        _images = images ?? ImageDecoder.Default;
        _catalog = catalog;
        _files = files;
        // The profile's accent colour string goes through Color.Parse, so a value it can't read
        // makes construction throw.
        AccentBrush = BrushOf(profile.AccentColor);
        AccentForegroundBrush = MessengerColorContrast.ForegroundOn(profile.AccentColor);
    }

    public IMessengerAdapter Adapter { get; }
    public MessengerProbeResult Probe { get; }
    public AppExperienceProfile Profile { get; }
    public ExperienceTheme? RecoveredTheme { get; private set; }
    public string? RecoveredThemeSource { get; private set; }
    internal event EventHandler? RecoveredThemeChanged;
    public string Title => Profile.DisplayName;
    public string BundleIdentifier => Probe.BundleIdentifier;
    public string VersionText => Probe.AppVersion ?? string.Empty;
    public bool HasVersion => VersionText.Length > 0;
    public IBrush AccentBrush { get; }
    public IBrush AccentForegroundBrush { get; }
    /// <summary>
    /// Only a Recognized schema can be browsed. Every other schema state routes the app to
    /// Diagnostics or leaves it out.
    /// </summary>
    public bool CanBrowse => Probe.SchemaState == MessengerSchemaState.Recognized;
    public bool HasContainer => Probe.Containers.Count > 0;
    public bool CanShowFiles => HasContainer;

    // A same-device work Messenger profile is local chat storage with no service urlScheme. Keep
    // it out of the car messaging hub, while a present but unreadable container still belongs in
    // Diagnostics for File System access.
    public bool ShowInHub => Adapter.App != MessengerAppId.None && CanBrowse;

    /// <summary>
    /// Apps that can't be browsed appear here only when something is worth explaining: a container
    /// exists, or the probe recorded why chats were left out. For example, a Protected schema with
    /// a container is listed, but DatabaseAbsent with no container and no reason is not.
    /// </summary>
    public bool ShowInDiagnostics => Adapter.App != MessengerAppId.None && !CanBrowse &&
        (HasContainer || Probe.ChatsLeftOut != MessengerChatsLeftOutReason.None);

    /// <summary>
    /// Dims rows that have neither browsable chats nor any container to open in File System.
    /// </summary>
    public double RowOpacity => CanBrowse || HasContainer ? 1 : 0.55;

    public string StatusText
    {
        get
        {
            if (Probe.SchemaState == MessengerSchemaState.Recognized)
            {
                return Probe.Completeness == MessengerCompleteness.NotificationCopiesOnly
                    ? "Only notifications"
                    : "Chats ready";
            }
            // Checked before the schema-specific cases, so a missing protection key wins
            // regardless of schema state or container.
            if (Probe.Completeness == MessengerCompleteness.ProtectedKeyUnavailable) return "Chats not in this backup";
            if (Probe.SchemaState == MessengerSchemaState.Protected && HasContainer)
                return "Chats locked by the app";
            if (Probe.SchemaState == MessengerSchemaState.NewAppSchema && HasContainer)
                return "This version isn't supported yet";
            if (Probe.SchemaState == MessengerSchemaState.DatabaseAbsent && HasContainer) return "Only cached files";
            if (Probe.SchemaState == MessengerSchemaState.Damaged && HasContainer) return "Chats couldn't be read";
            // Reached for any non-Recognized state without a container, such as Damaged with no
            // container. The only distinction left is whether the app is installed on the device.
            return _installed is null ? "Not in this backup" : "App installed · no data backed up";
        }
    }

    // The plain-English answer to "is my chat here?", for the source screen. Deliberately not
    // echo-titled: on its own screen the only noun is the app's, and every word repeated there
    // teaches the reader nothing. "Everything up to the last backup" would be a false promise —
    // a backup captures the moment the user started it, not the latest message.
    public string RecoveryStatusText
    {
        get
        {
            // Only a Recognized schema gets a completeness-specific message. The other branches
            // explain why chats are absent.
            if (Probe.SchemaState == MessengerSchemaState.Recognized)
            {
                switch (Probe.Completeness)
                {
                    case MessengerCompleteness.CompleteLocalStore:
                        return "Every conversation this iPhone kept is here to read, search and export.";
                    case MessengerCompleteness.PartialSynchronizedCache:
                        return "Messages are here to read, search and export. " +
                            "Some older photos and files were no longer on the iPhone when this backup was made.";
                    case MessengerCompleteness.CloudOnly:
                        return $"{Title} keeps older messages online, so this backup has the messages the iPhone had stored.";
                    case MessengerCompleteness.NotificationCopiesOnly:
                        return $"These chats were rebuilt from {Title}'s notifications on this iPhone: messages it alerted you to, your messages someone reacted to, and the photos it saved. {Title}'s own chat history wasn't in this backup, so most messages aren't here.";
                }
                // This also covers Recognized completeness values that have no case of their own.
                return "Messages are here to read, search and export.";
            }
            // Checked before ProtectedKeyUnavailable, so the end-to-end backup explanation wins
            // when both apply. StatusText does not look at ChatsLeftOut, so the short row text can
            // still differ from this.
            if (Probe.ChatsLeftOut == MessengerChatsLeftOutReason.EndToEndEncryptedBackup)
                return
                    $"{Title}'s chats aren't in this backup. The usual reason is {Title}'s own end-to-end encrypted backup: " +
                    $"while it is on, {Title} keeps its chats out of the iPhone's backup. To include them next time, open {Title} " +
                    "on the iPhone, go to Settings > Chats > Chat Backup > End-to-end Encrypted Backup and turn it off, then back up the iPhone again. You can turn it on again afterwards." +
                    (HasContainer ? $" {Title}'s other files are still in File System." : string.Empty);
            if (Probe.Completeness == MessengerCompleteness.ProtectedKeyUnavailable)
                return
                    $"{Title}'s chat history wasn't included in this backup. Its other files are still in File System.";
            switch (Probe.SchemaState)
            {
                case MessengerSchemaState.NewAppSchema:
                    return $"Valdetec can't read this version of {Title}'s chats yet. Its files are still in File System.";
                case MessengerSchemaState.DatabaseAbsent:
                    return HasContainer
                        ? $"This backup has {Title}'s cached files, but not its chat history."
                        : $"{Title} isn't in this backup.";
                case MessengerSchemaState.Protected:
                    return $"{Title} locks its chats with a key that isn't in this backup.";
                // This branch also covers Damaged and any state not listed above.
                default:
                    return $"{Title}'s chat database is in the backup but couldn't be opened. Its files are still in File System.";
            }
        }
    }

    // The honest, one-line account of this source — the screen's lede, and what the hub shows on
    // the app's tile after it has been opened at least once.
    public string Limitation => RecoveryStatusText;
    public string TechnicalDetails => Probe.Limitation ?? string.Empty;
    public bool HasTechnicalDetails => TechnicalDetails.Length > 0;
    public bool IsInstalled => _installed is not null;
    /// <summary>
    /// True only for browsable sources whose store is known to be incomplete. A CompleteLocalStore
    /// never shows the note.
    /// </summary>
    public bool HasHistoryNote => CanBrowse && Probe.Completeness is
        MessengerCompleteness.PartialSynchronizedCache or MessengerCompleteness.CloudOnly or MessengerCompleteness.NotificationCopiesOnly;

    public Bitmap? Icon
    {
        get
        {
            // Reading Icon has a side effect: the first read starts the decode in the background
            // and returns null. LoadIconAsync later raises change notifications so bindings read
            // the bitmap again.
            if (!_iconQueued)
            {
                _iconQueued = true;
                if (_installed?.HasIcon == true) _ = LoadIconAsync();
            }
            return _icon;
        }
    }

    /// <summary>
    /// These members all read Icon, so binding any of them is enough to start the icon load.
    /// </summary>
    public bool HasIcon => Icon is not null;
    public Symbol FallbackIcon => Icons.ForMessenger(Adapter.App);
    public bool ShowFallbackIcon => Icon is null;
    public bool ShowInitials => Icon is null;
    public string Initials => AvatarInitials.From(Title);

    internal void ApplyRecoveredTheme(MessengerRecoveredTheme? recovered)
    {
        // A null argument is ignored. An unchanged theme with an ordinally equal preference key is
        // also ignored, so notifications and RecoveredThemeChanged fire only on a real change.
        if (recovered is null ||
            (RecoveredTheme == recovered.Theme &&
            string.Equals(RecoveredThemeSource, recovered.PreferenceKey, StringComparison.Ordinal))) return;

        RecoveredTheme = recovered.Theme;
        RecoveredThemeSource = recovered.PreferenceKey;
        OnPropertyChanged(nameof(RecoveredTheme));
        OnPropertyChanged(nameof(RecoveredThemeSource));
        RecoveredThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task LoadIconAsync()
    {
        // The bundle identifier with ".png" is passed as the file name and 96 as the decode width.
        // ConfigureAwait(true) resumes on the captured context, so the field write and
        // notifications below run on the thread that first read Icon.
        var bitmap = await _images.DecodeAsync($"{BundleIdentifier}.png", _installed!.IconBytes, 96).ConfigureAwait(true);
        // A failed decode leaves the fallback symbol and initials showing.
        if (bitmap is null) return;
        _icon = bitmap;
        OnPropertyChanged(nameof(Icon));
        OnPropertyChanged(nameof(HasIcon));
        OnPropertyChanged(nameof(ShowFallbackIcon));
        OnPropertyChanged(nameof(ShowInitials));
    }

    /// <summary>
    /// Picks which media id to decode. A picture tries its full media first, and falls back to its
    /// preview id only if that yields nothing. A non-picture is previewable only through its
    /// preview id. For example, a .jpg with MediaId "m" and PreviewMediaId "p" tries "m", then "p",
    /// while a .mov with PreviewMediaId "p" loads only "p".
    /// </summary>
    public async Task<Bitmap?> LoadAttachmentPreviewAsync(MessageAttachmentContent attachment,
        CancellationToken cancellationToken, int decodeWidth = 560, bool allowCameraRollPreview = false)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        // Anything that is neither a picture nor has a preview id returns null without touching
        // the adapter.
        if (!IsPreviewableImage(attachment)) return null;

        var picture = IsPicture(attachment);
        var mediaId = picture ? attachment.MediaId : attachment.PreviewMediaId ?? attachment.MediaId;
        var original = await LoadPreviewFromAsync(attachment, mediaId, decodeWidth, allowCameraRollPreview, cancellationToken)
            .ConfigureAwait(false);
        if (original is not null || !picture || attachment.PreviewMediaId is not { } previewMediaId) return original;

        // The second attempt never uses the camera-roll fallback; that is only tried for the full
        // picture.
        return await LoadPreviewFromAsync(attachment, previewMediaId, decodeWidth, false, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Looks for bytes in three places in order: a stream the adapter opens directly, then the
    /// resolved backup file through the catalog, then, for HEIF only, a phone thumbnail found by
    /// file name.
    /// </summary>
    private async Task<Bitmap?> LoadPreviewFromAsync(
        MessageAttachmentContent attachment, string? previewId, int decodeWidth,
        bool allowCameraRollPreview, CancellationToken cancellationToken)
    {
        Stream? source = null;
        try
        {
            source = await Adapter.OpenMediaAsync(previewId, cancellationToken).ConfigureAwait(false);
            if (source is null)
            {
                var media = await Adapter.ResolveMediaAsync(previewId!, cancellationToken).ConfigureAwait(false);
                // Only Resolved and CachedPreview media point at a real backup file. The catalog
                // route also needs a domain, a relative path and both injected services.
                if (media.State is not (MessengerMediaState.Resolved or MessengerMediaState.CachedPreview) ||
                    media.Domain is null || media.RelativePath is null || _catalog is null || _files is null)
                    return null;
                var entry = await _catalog.FindAsync(media.Domain, media.RelativePath, cancellationToken)
                    .ConfigureAwait(false);
                // Oversized entries are rejected from the catalog's size before any stream is
                // opened.
                if (entry is null || entry.Size > MaxPreviewBytes) return null;
                source = await _files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
            }
            var bytes = await ReadBoundedAsync(source!, MaxPreviewBytes, cancellationToken).ConfigureAwait(false);
            var image = bytes is null ? null : await _images.DecodeAsync(
                attachment.FileName,
                bytes,
                decodeWidth,
                cancellationToken).ConfigureAwait(false);
            // The thumbnail route runs only when the decode failed or the bytes exceeded the cap,
            // the caller allowed it, the name has a HEIF extension, and both services exist.
            if (image is not null || !allowCameraRollPreview || !IsHeif(attachment) || _catalog is null || _files is null)
                return image;

            var phonePreview = await PhoneThumbnailLocator.FindAsync(_catalog, attachment.FileName, cancellationToken)
                .ConfigureAwait(false);
            if (phonePreview is null || phonePreview.Size > MaxPreviewBytes) return null;
            // This stream is disposed by the using. The first stream is disposed in the finally
            // block below, including on every early return.
            await using var previewSource = await _files.OpenReadAsync(phonePreview, cancellationToken).ConfigureAwait(false);
            var previewBytes = await ReadBoundedAsync(previewSource, MaxPreviewBytes, cancellationToken)
                .ConfigureAwait(false);
            return previewBytes is null ? null : await _images.DecodeAsync(
                phonePreview.Name,
                previewBytes,
                decodeWidth,
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            if (source is not null) await source.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Resolves the main media id first to learn its state. A resolve failure is reported as
    /// Missing with a fixed message rather than thrown.
    /// </summary>
    public async Task<MessengerAttachmentPreview> LoadAttachmentWithStateAsync(
        MessageAttachmentContent attachment,
        CancellationToken cancellationToken,
        int decodeWidth = 560,
        bool allowCameraRollPreview = false)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        MessengerMedia media;
        try
        {
            media = await Adapter.ResolveMediaAsync(attachment.MediaId, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return new MessengerAttachmentPreview(
                null, MessengerMediaState.Missing, "This photo or file couldn't be found in the backup.");
        }
        // For media that isn't in the backup, only the attachment's preview id is tried, without
        // the camera-roll fallback. StateText explains the absence.
        if (media.State is not (MessengerMediaState.Resolved or MessengerMediaState.CachedPreview))
        {
            var fallback = attachment.PreviewMediaId is { } previewMediaId
                ? await LoadPreviewFromAsync(attachment, previewMediaId, decodeWidth, false, cancellationToken)
                    .ConfigureAwait(false)
                : null;
            return new MessengerAttachmentPreview(fallback, media.State, StateText(attachment, media));
        }

        // The media resolved, so the full preview path runs. It may resolve the same id again
        // inside LoadPreviewFromAsync when the adapter can't open it directly.
        var bitmap = await LoadAttachmentPreviewAsync(attachment, cancellationToken, decodeWidth, allowCameraRollPreview)
            .ConfigureAwait(false);
        // A Resolved item that failed to decode is still exportable, so the message says so. A
        // CachedPreview that failed has nothing better to offer. A decoded bitmap of a Resolved
        // item gets the empty string.
        var message = bitmap is null
            ? media.State == MessengerMediaState.CachedPreview
                ? "The preview couldn't be shown."
                : "Preview unavailable; the original remains available to export."
            : MediaStateText(media);
        return new MessengerAttachmentPreview(bitmap, media.State, message);
    }

    /// <summary>
    /// Resolves only the state and its message. No bytes are read or decoded.
    /// </summary>
    public async Task<MessengerAttachmentPreview> LoadAttachmentStateAsync(
        MessageAttachmentContent attachment, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        try
        {
            var media = await Adapter.ResolveMediaAsync(attachment.MediaId, cancellationToken).ConfigureAwait(false);
            return new MessengerAttachmentPreview(null, media.State, StateText(attachment, media));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return new MessengerAttachmentPreview(
                null, MessengerMediaState.Missing, "This photo or file couldn't be found in the backup.");
        }
    }

    /// <summary>
    /// For media that isn't present, a remote-only attachment is explained first, then an
    /// iCloud-offloaded one, and anything else gets the generic state text.
    /// </summary>
    private static string StateText(MessageAttachmentContent attachment, MessengerMedia media) =>
        media.State switch
        {
            MessengerMediaState.Resolved or MessengerMediaState.CachedPreview => MediaStateText(media),
            _ =>
                attachment.IsRemoteOnly ? RemoteOnlyText :
                attachment.IsInICloud ? InICloudText : MediaStateText(media)
        };
    /// <summary>
    /// A partial video gets its own wording. A null MIME type counts as not a video.
    /// </summary>
    internal static string MediaStateText(MessengerMedia media) =>
        media.State == MessengerMediaState.CachedPreview &&
        (media.MimeType?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ?? false)
            ? "Only part of this video was on the phone when the backup was made."
            : MediaStateText(media.State);

    /// <summary>
    /// Resolved maps to an empty string, so a fully backed-up item shows no message. Unlisted
    /// states read the same as Missing.
    /// </summary>
    internal static string MediaStateText(MessengerMediaState state) => state switch
    {
        MessengerMediaState.Resolved => "",
        MessengerMediaState.CachedPreview => "Only a small preview was backed up.",
        MessengerMediaState.Evicted => "This photo or file was no longer on the phone when the backup was made.",
        MessengerMediaState.Missing => "This photo or file isn't in the backup.",
        MessengerMediaState.Encrypted => "This photo or file is encrypted.",
        _ => "This photo or file isn't in the backup."
    };
    internal const string RemoteOnlyText =
        "The app kept this online only, so it isn't in this backup.";
    internal const string InICloudText =
        "Messages in iCloud had moved this off the iPhone, so it isn't in this backup. iCloud still has it.";

    /// <summary>
    /// Decodes a single media id at AvatarDecodeWidth (128). It builds a stand-alone attachment
    /// from the resolved media's own id, name, MIME type and length, so whether it is previewable
    /// rests on that MIME type or file extension.
    /// </summary>
    public async Task<Bitmap?> LoadMediaPreviewAsync(string mediaId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaId);
        MessengerMedia media;
        try
        {
            media = await Adapter.ResolveMediaAsync(mediaId, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return null;
        }
        // Only Evicted and Missing stop here. Every other state, Encrypted included, goes on to a
        // load attempt.
        if (media.State is MessengerMediaState.Evicted or MessengerMediaState.Missing) return null;
        return await LoadAttachmentPreviewAsync(new MessageAttachmentContent(
            media.MediaId,
            media.FileName,
            media.MimeType,
            media.ByteLength,
            null,
            new Dictionary<string, string>()),
            cancellationToken,
            AvatarDecodeWidth).ConfigureAwait(false);
    }

    internal const int AvatarDecodeWidth = 128;

    /// <summary>
    /// A preview id makes any attachment previewable, for example a video with a thumbnail.
    /// </summary>
    internal static bool IsPreviewableImage(MessageAttachmentContent attachment) =>
        attachment.PreviewMediaId is not null || IsPicture(attachment);

    /// <summary>
    /// The MIME type is trusted first. Without an image MIME type, the file extension decides,
    /// compared case-insensitively.
    /// </summary>
    private static bool IsPicture(MessageAttachmentContent attachment)
    {
        if (attachment.MimeType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true) return true;
        var extension = Path.GetExtension(attachment.FileName);
        return extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".heic", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".heif", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".hif", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".gif", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".webp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decided by extension alone, ignoring MIME type, so "IMG_1.HEIC" matches.
    /// </summary>
    private static bool IsHeif(MessageAttachmentContent attachment)
    {
        var extension = Path.GetExtension(attachment.FileName);
        return extension.Equals(".heic", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".heif", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".hif", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the whole stream as bytes, or null if it holds more than limit bytes. Exactly limit
    /// bytes is accepted. A seekable stream is rejected up front from its Length, which also keeps
    /// the checked cast below within int. A stream that can't seek is read in 64 KiB chunks. For a
    /// 40 MiB non-seekable stream with the 32 MiB cap, 512 chunks reach 32 MiB, and the next read
    /// makes the total exceed the cap, so the method returns null.
    /// </summary>
    private static async Task<byte[]?> ReadBoundedAsync(
        Stream source, int limit, CancellationToken cancellationToken)
    {
        if (source.CanSeek && source.Length > limit) return null;
        // Pre-sizes the buffer to the known length, or to 64 KiB when the length is unknown, never
        // above the limit.
        using var output = new MemoryStream(Math.Min(limit, source.CanSeek ? checked((int)source.Length) : 64 * 1024));
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0) return output.ToArray();
            if (output.Length + read > limit) return null;
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only the icon bitmap is owned here. Preview bitmaps returned to callers are theirs to
    /// dispose.
    /// </summary>
    public void Dispose() => _icon?.Dispose();
    private static SolidColorBrush BrushOf(string color) => new(Color.Parse(color));
}
