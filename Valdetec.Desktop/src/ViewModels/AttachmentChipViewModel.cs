using CommunityToolkit.Mvvm.Input;

using Avalonia.Media.Imaging;
using Valdetec.Core.Categories;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Valdetec.Desktop.Services;

/// <summary>
/// One attachment in an expanded message: its name, a glyph by kind, a
/// thumbnail when its bytes are recoverable, and — when they are not — the
/// note that names the honest reason (archived to iCloud, or the file is
/// simply not in this backup).
/// </summary>
public sealed class AttachmentChipViewModel : ViewModelBase, IDisposable
{
    // Bounded: the preview decodes the file's bytes, and a transcript full of
    // large files must not decode its way through them. Everything past the
    // ceiling keeps the glyph-and-name row.
    private const long MaxPreviewBytes = 32L * 1024 * 1024;
    // Previews decode at this width.
    private const int PreviewDecodeWidth = 480;

    private readonly MessageAttachment _attachment;
    private readonly ThumbnailLoader? _thumbnails;
    private readonly Func<MessageAttachment, Task>? _open;
    private readonly Func<MessageAttachment, Task>? _save;
    private readonly bool _fromOwner;
    private Bitmap? _preview;
    private bool _queued;
    private bool _previewLoadComplete;
    private CancellationTokenSource? _realization;
    /// <summary>
    /// Each Realize and Unrealize bumps this. A load compares the value it captured and drops its
    /// result once the chip has moved on.
    /// </summary>
    private int _generation;

    /// <summary>The playback control for this attachment, when the player offers one.</summary>
    public MessageAudioViewModel? Audio { get; }
    public bool HasAudio => Audio is not null;

    public AttachmentChipViewModel(
        MessageAttachment attachment,
        ThumbnailLoader? thumbnails = null,
        Func<MessageAttachment, Task>? open = null,
        Func<MessageAttachment, Task>? save = null,
        bool fromOwner = false,
        MessageAudioPlayback? audio = null)
    {
        _attachment = attachment;
        _fromOwner = fromOwner;
        _thumbnails = thumbnails;
        _open = open;
        _save = save;
        // Null when no player is passed.
        Audio = audio?.For(attachment);
        OpenCommand = new AsyncRelayCommand(OpenAsync, () => CanOpen);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanSave);
    }

    public string Name => _attachment.Name;

    /// <summary>
    /// A zero or unknown size shows no text rather than "0 bytes".
    /// </summary>
    public string SizeText => _attachment.TotalBytes > 0
        ? SizeFormat.Bytes(_attachment.TotalBytes)
        : string.Empty;

    public bool HasSize => _attachment.TotalBytes > 0;

    /// <summary>The honest explanation for an attachment with no bytes to open.</summary>
    public string? StateNote => _attachment.State switch
    {
        AttachmentState.Available => null,
        AttachmentState.MissingFromBackup => _attachment.IsInICloud
            ? "kept in iCloud, not on the iPhone"
            : "not in this backup",
        AttachmentState.Locked => "locked to its device",
        _ => "damaged"
    };

    public bool HasStateNote => StateNote is not null;

    /// <summary>
    /// MIME prefixes compare case-insensitively. A missing type gets the document glyph.
    /// </summary>
    public Symbol Icon => _attachment.MimeType switch
    {
        { } mime when mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase) => Symbol.Image,
        { } mime when mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase) => Symbol.Video,
        { } mime when mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) => Symbol.MusicNote2,
        _ => Symbol.Document
    };

    /// <summary>True when the attachment can be opened.</summary>
    public bool CanOpen => _open is not null && _attachment.State == AttachmentState.Available;

    /// <summary>True when the attachment can be saved out.</summary>
    public bool CanSave => _save is not null && _attachment.State == AttachmentState.Available;

    public string OpenTooltip => CanOpen ? "Open " + Name : Name;

    public IAsyncRelayCommand OpenCommand { get; }
    public IAsyncRelayCommand SaveCommand { get; }

    /// <summary>
    /// The image itself, when the file is one worth decoding for a
    /// transcript. Null is the steady answer for everything else, and null
    /// again while the bytes are in flight.
    /// </summary>
    /// <remarks>
    /// A getter with a side effect: the decode starts on the first read and
    /// a property change fires when it lands.
    /// </remarks>
    public Bitmap? Preview
    {
        get
        {
            Realize();
            return _preview;
        }
    }

    internal bool HoldsPreview => _preview is not null;

    internal void Realize()
    {
        if (_queued)
        {
            return;
        }

        // Set even when no preview is wanted, so later reads skip straight past this check until
        // Unrealize clears the flag.
        _queued = true;

        if (WantsPreview)
        {
            _realization = new CancellationTokenSource();
            var generation = ++_generation;
            _ = LoadPreviewAsync(generation, _realization.Token);
        }
    }

    internal void Unrealize()
    {
        // The bump comes first, so a load finishing after the cancel sees a mismatch and leaves
        // the fields alone.
        _generation++;
        _realization?.Cancel();
        _realization?.Dispose();
        _realization = null;

        // Drop completed picture data. A fetch cut short may run again on the
        // next realise; one that finished without a picture is not retried.
        if (_preview is not null)
        {
            _preview = null;
            _previewLoadComplete = false;
            _queued = false;
        }
        else if (!_previewLoadComplete)
        {
            _queued = false;
        }
    }

    public bool HasPreview => Preview is not null;

    /// <summary>
    /// The preview area is permanent once the attachment is one preview can
    /// serve. Its one-line notice changes state; the bubble (and therefore the
    /// transcript scroll position) does not grow or shrink to announce
    /// "Loading preview…" or "Preview unavailable".
    /// </summary>
    public bool ReservesPreviewFrame => WantsPreview;

    /// <summary>True only while that reserved image area is pending.</summary>
    public bool IsPreviewLoading => ReservesPreviewFrame && !_previewLoadComplete;

    /// <summary>
    /// The reserved frame's text sibling, shown while no picture is there:
    /// loading first, then unavailable.
    /// </summary>
    public bool ShowPreviewFallback => ReservesPreviewFrame && Preview is null;

    /// <summary>
    /// Only visible while the frame is reserved and no picture is held.
    /// </summary>
    public string PreviewFallbackText => _previewLoadComplete
        ? "Preview unavailable"
        : "Loading preview…";

    /// <summary>
    /// True for the cases the preview cannot serve: the glyph-and-name row.
    /// Mutually exclusive with the permanent image frame above.
    /// </summary>
    public bool ShowChipRow => !ReservesPreviewFrame;

    /// <summary>
    /// Every precondition for trying: a loader, bytes in the backup, a size
    /// under the ceiling (or an owner's HEIF), and an image type.
    /// </summary>
    private bool WantsPreview
        => _thumbnails is not null
            && _attachment is { State: AttachmentState.Available, Domain: not null,
                                 RelativePath: not null }
            && (_attachment.TotalBytes is > 0 and <= MaxPreviewBytes
                || (_fromOwner && IsHeif(_attachment)))
            && _attachment.MimeType?
                .StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true;

    private async Task LoadPreviewAsync(int generation, CancellationToken cancellationToken)
    {
        Bitmap? loaded = null;

        try
        {
            // Checked again because a HEIF can reach this method outside the ceiling. In that case
            // the backup read is skipped and only the phone is asked.
            if (_attachment.TotalBytes is > 0 and <= MaxPreviewBytes)
            {
                loaded = await _thumbnails!.LoadAsync(
                    _attachment.Domain!, _attachment.RelativePath!, cancellationToken,
                    PreviewDecodeWidth).ConfigureAwait(true);
            }

            // An owner's HEIC/HEIF falls back to the phone itself, without the
            // size ceiling above.
            if (loaded is null
                && _fromOwner
                && IsHeif(_attachment)
                && generation == _generation)
            {
                loaded = await _thumbnails!.LoadPhonePreviewAsync(
                    _attachment.Name, cancellationToken, PreviewDecodeWidth).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception)
        {
            // A decode failure leaves the glyph, not a failed pane.
            loaded = null;
        }

        if (generation != _generation)
        {
            return;
        }

        // The load is over, so its token source is released here rather than in Unrealize.
        _realization?.Dispose();
        _realization = null;
        // Marking completion even with no picture keeps Unrealize from retrying a fetch that
        // already failed.
        _previewLoadComplete = true;

        if (loaded is not null)
        {
            _preview = loaded;
            OnPropertyChanged(nameof(Preview));
            OnPropertyChanged(nameof(HasPreview));
        }

        // Raised with or without a picture, so "Loading preview…" turns into "Preview
        // unavailable".
        OnPropertyChanged(nameof(IsPreviewLoading));
        OnPropertyChanged(nameof(ShowPreviewFallback));
        OnPropertyChanged(nameof(PreviewFallbackText));
    }

    private static bool IsHeif(MessageAttachment attachment)
    {
        // A name with no extension gives an empty string and matches none of these.
        var extension = Path.GetExtension(attachment.Name);
        return extension.Equals(".heic", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".heif", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".hif", StringComparison.OrdinalIgnoreCase);
    }

    private Task OpenAsync()
        => _open is not null ? _open(_attachment) : Task.CompletedTask;

    private Task SaveAsync()
        => _save is not null ? _save(_attachment) : Task.CompletedTask;

    public void Dispose()
    {
        // Cancels any load in flight and drops the decoded preview.
        Unrealize();
    }
}
