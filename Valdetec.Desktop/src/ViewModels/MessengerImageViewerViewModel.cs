/*
 * Holds the state of a viewer for one image attachment, with loading, zoom and export. OpenAsync
 * first resets everything through Close, then loads a preview through the injected loader and
 * publishes its bitmap, status text and whether it can be exported. Each load owns the
 * CancellationTokenSource kept in _load, and a result is applied only while that source is still
 * current, so a later open or close discards stale results. The zoom commands leave fit mode by
 * starting from the fit scale, which is computed from the last viewport size the view reported.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Messaging;
using Valdetec.Desktop.Services;
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Valdetec.Desktop.ViewModels;

/// <summary>Viewer state for a single image attachment, with zoom and export.</summary>
public sealed partial class MessengerImageViewerViewModel(
    Func<MessageAttachmentContent, CancellationToken, Task<MessengerAttachmentPreview>> load,
    Func<MessageAttachmentContent, Task> export,
    CancellationToken lifetime) : ViewModelBase, IDisposable
{
    private readonly Func<MessageAttachmentContent, CancellationToken, Task<MessengerAttachmentPreview>> load = load;
    private readonly Func<MessageAttachmentContent, Task> export = export;
    private readonly CancellationToken lifetime = lifetime;
    private CancellationTokenSource? _load;
    private MessageAttachmentContent? _current;
    private bool _exportable;
    private Avalonia.Size _viewport;
    [ObservableProperty] private bool isOpen;
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string fileName = string.Empty;
    [ObservableProperty] private string statusText = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasImage))] [NotifyPropertyChangedFor(nameof(ImageWidth))]
    [NotifyPropertyChangedFor(nameof(ImageHeight))] private Bitmap? image;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ImageWidth))] [NotifyPropertyChangedFor(nameof(ImageHeight))]
    [NotifyPropertyChangedFor(nameof(ZoomText))] private double zoom = 1;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ZoomText))] private bool isZoomed;

    public bool HasImage => Image is not null;
    public double ImageWidth => Image?.Size.Width * Zoom ?? 0;
    public double ImageHeight => Image?.Size.Height * Zoom ?? 0;
    public string ZoomText => IsZoomed ? Zoom.ToString("P0", CultureInfo.CurrentCulture) : "Fit";
    public bool CanExport => export is not null && _current is not null && _exportable;

    /// <summary>
    /// This raises no notifications, so FitScale uses whatever size was reported last.
    /// </summary>
    internal void UpdateViewport(Avalonia.Size size) => _viewport = size;

    /// <summary>
    /// Leaves a 24-unit margin and takes the smaller axis ratio. For example, a 824x624 viewport
    /// with a 1600x1200 bitmap gives min(800/1600, 600/1200) = 0.5. It falls back to 1 when there
    /// is no image, the bitmap has no size, or either viewport side is 24 or less.
    /// </summary>
    private double FitScale => Image is { } bitmap && bitmap.Size.Width > 0 && bitmap.Size.Height > 0 && _viewport.Width > 24 && _viewport.Height > 24
        ? Math.Min((_viewport.Width - 24) / bitmap.Size.Width, (_viewport.Height - 24) / bitmap.Size.Height)
        : 1;

    public async Task OpenAsync(MessageAttachmentContent attachment)
    {
        // Cancels and disposes any load still in flight and frees the previous bitmap before the
        // new request starts.
        Close();
        if (lifetime.IsCancellationRequested) return;
        _current = attachment;
        // A blank name gets a generic title. A name whose attachment carries a mediaLabel app
        // field is shown through the presentation label instead.
        FileName = string.IsNullOrWhiteSpace(attachment.FileName)
            ? "Image attachment"
            : attachment.AppFields.ContainsKey("mediaLabel")
                ? MessengerEventPresentation.AttachmentLabel(attachment)
                : attachment.FileName;
        IsOpen = true;
        IsLoading = true;
        StatusText = "Loading image…";
        ExportCommand.NotifyCanExecuteChanged();
        // Linked to lifetime, so cancelling the owner's token also cancels this load.
        CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        _load = request;
        try
        {
            MessengerAttachmentPreview preview = await load(attachment, request.Token).ConfigureAwait(true);
            // Another open or close replaced _load during the await, so this result is stale. Its
            // bitmap is disposed here because no property holds it.
            if (!ReferenceEquals(_load, request) || request.IsCancellationRequested)
            {
                preview.Preview?.Dispose();
                return;
            }
            Image = preview.Preview;
            // Only resolved or original media can be exported. Other states keep the command
            // disabled even when a preview is shown.
            _exportable = preview.State is MessengerMediaState.Resolved or MessengerMediaState.Original;
            ExportCommand.NotifyCanExecuteChanged();
            StatusText = preview.Preview is null && preview.StatusText.Length == 0
                ? "This image cannot be previewed. You can still save available original bytes."
                : preview.StatusText;
        }
        catch (OperationCanceledException)
        {
            // The viewer was closed or a newer request replaced this one.
        }
        finally
        {
            // Only the current request clears the flag, so a superseded load cannot end the
            // loading state of a newer one.
            if (ReferenceEquals(_load, request)) IsLoading = false;
        }
    }

    [RelayCommand]
    private void Close()
    {
        _load?.Cancel();
        _load?.Dispose();
        _load = null;
        IsOpen = false;
        IsLoading = false;
        _current = null;
        _exportable = false;
        // Disposed before clearing because the viewer owns the bitmap it took from the preview.
        Image?.Dispose();
        Image = null;
        Zoom = 1;
        IsZoomed = false;
        ExportCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void ZoomIn()
    {
        // Steps from the on-screen fit scale rather than 1, so a fit of 0.5 becomes 0.625. The
        // result is clamped to between 10% and 800%.
        double current = IsZoomed ? Zoom : FitScale;
        IsZoomed = true;
        Zoom = Math.Clamp(current * 1.25, .1, 8);
    }

    [RelayCommand]
    private void ZoomOut()
    {
        double current = IsZoomed ? Zoom : FitScale;
        IsZoomed = true;
        Zoom = Math.Clamp(current / 1.25, .1, 8);
    }
    [RelayCommand]
    private void Fit()
    {
        Zoom = 1;
        IsZoomed = false;
    }

    /// <summary>
    /// CanExport is re-read only when NotifyCanExecuteChanged runs, which OpenAsync and Close call
    /// after changing _current or _exportable.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExport))]
    private Task Export() => _current is null || export is null ? Task.CompletedTask : export(_current);
    public void Dispose() => Close();
}
