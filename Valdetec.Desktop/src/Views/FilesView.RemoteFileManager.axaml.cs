using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Threading;
using Valdetec.Devices;
using Valdetec.Desktop.Media;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Valdetec.Desktop.Views;

/// <summary>
/// Files workspace: the remote filesystem with progress-visible
/// transfers, and an on-device editor — text preview, CodeMirror, save-back.
/// Transfers and remote IO run off the UI thread;
/// results marshal back to it.
/// </summary>
public sealed partial class FilesView : UserControl
{
    private DevicesViewModel? _vm;
    private DeviceFeed<RemoteFileEntry>? _feed;
    private CancellationTokenSource? _readCts;

    /// <summary>Set by the shell — where downloaded/dropped files go.</summary>
    public string StagingRoot { get; set; } = "";

    /// <summary>The user's Downloads folder — the shell supplies
    /// <c>Environment.SpecialFolder.UserProfile</c> joined with
    /// <c>Downloads</c>. The "Download here" action targets this folder
    /// directly; the staging directory is reserved for drag-staged / in-app
    /// transit files.</summary>
    public string DownloadsRoot { get; set; } = "";

    /// <summary>Starts a direct download of the remote path <paramref name="remote"/>
    /// into <paramref name="localDir"/>. Exposed so a chunk-boundary test can drive
    /// the exact production download engine with real bytes and verify content.</summary>
    public Task<TransferResult?> DownloadToAsync(string remote, string localDir, TransferProgress progress)
        => this.FindControl<FileListControl>("List")!.StartDownloadAsync(remote, localDir, progress);

    public FilesView() => InitializeComponent();

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unhook before reassigning _vm: UnhookFeed calls PruneFileFeed on the view model that
        // owned the old feed, so running it after the swap would prune the new one or dereference
        // null.
        UnhookFeed();
        _vm = DataContext as DevicesViewModel;
        var list = this.FindControl<FileListControl>("List");
        if (list is not null)
        {
            // Remote ops run over the current Active device.
            list.Remote = _vm?.ActiveFileDevice;
            if (_vm is not null)
            {
                list.Actions = new FileActions(chosen => _ = PreviewAsync(chosen.Path));
                list.Staging = new DeviceStager(_vm.Store, _vm.DeviceBlobs);
                // The first load is posted rather than run inline. An empty Path opens the root
                // "/", while a path already set is kept across DataContext changes.
                Dispatcher.UIThread.Post(
                    () => list.Load(string.IsNullOrEmpty(list.Path) ? "/" : list.Path));

                // A completed browser download arrives as a signal —
                // feed the staged path to the platform's open/reveal path
                // (Windows shell reveal when present; no-op headless).
                list.DownloadDropped = async (_, path) =>
                {
                    // Any path containing ".." is dropped before GetFullPath resolves it, so a
                    // relative climb never reaches the reveal.
                    if (path.Contains("..", StringComparison.Ordinal))
                        return;
                    var desktop = Avalonia.Application.Current?.ApplicationLifetime
                        as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
                    // Without a classic desktop lifetime or a MainWindow shell this is a no-op.
                    var shell = desktop?.MainWindow as MainWindow;
                    shell?.Shell?.RevealPath(Path.GetFullPath(path));
                    // Nothing here awaits; this line only gives the lambda an awaited completion.
                    await Task.CompletedTask;
                };
            }
        }
    }

    /// <summary>
    /// Detaches the sort handler so a replaced feed can no longer trigger refetches of this view's
    /// list.
    /// </summary>
    private void UnhookFeed()
    {
        if (_feed is null)
            return;
        _feed.PropertyChanged -= OnFedSortChanged;
        _vm!.PruneFileFeed();
        _feed = null;
    }

    // Re-fetch the current directory when a flood-capable sort or direction
    // changes — a fresh pass from the sort start. Ascending islands
    // keep their layout and re-fetch nothing.
    private void OnFedSortChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only Sort and SortAscending changes are considered, and FileFeedPolicy still decides
        // whether they need a fresh fetch.
        if ((e.PropertyName == nameof(DeviceFeed<RemoteFileEntry>.Sort)
             || e.PropertyName == nameof(DeviceFeed<RemoteFileEntry>.SortAscending))
            && FileFeedPolicy.ShouldRefetch(_feed!.Sort, _feed.SortAscending))
        {
            this.FindControl<FileListControl>("List")?.Refetch();
        }
    }

    private async Task PreviewAsync(string remote)
    {
        var previewPath = this.FindControl<TextBlock>("PreviewPath")!;
        var text = this.FindControl<TextBox>("Preview")!;
        var image = this.FindControl<Image>("PreviewImage")!;
        var save = this.FindControl<Button>("SaveButton")!;

        // The Files sheet swaps contents in place, so a detached
        // control set is the normal race — no-op instead of a null NRE.
        if (_vm?.ActiveFileDevice is not { } device)
            return;

        // A new request supersedes any read still in flight (e.g. previewing a
        // big file before clicking a readable one) — no late write-back of
        // stale bytes onto a control set already re-pointed at another file.
        _readCts?.Cancel();
        // The token is captured locally, so every later check tests this request even after a
        // newer call replaces _readCts.
        _readCts = new CancellationTokenSource();
        var token = _readCts.Token;

        // Hide the previous file's text, image and Save button before the read starts, so nothing
        // stale shows while bytes load.
        previewPath.Text = remote;
        save.IsVisible = false;
        text.IsVisible = false;
        image.IsVisible = false;
        try
        {
            var bytes = await device.Files.ReadFileAsync(remote, token);
            // A newer preview may have cancelled this one during the read; return without touching
            // controls it now owns.
            if (token.IsCancellationRequested)
                return;
            // Classify decides both the view kind and whether a notice may offer the
            // platform-specific wording.
            var (kind, previewable) = FilePreview.Classify(remote, bytes);
            switch (kind)
            {
                case PreviewKind.Image:
                    // A safe raster image — the pixel format and alpha are
                    // derived in the library (SkiaSharp decode + PreviewBitmapFactory);
                    // anything undecodable degrades to the appraisal notice below.
                    if (image.BuildSource(bytes) is { } source)
                    {
                        image.Source = source;
                        image.IsVisible = true;
                        break;
                    }
                    text.Text = "(image could not be decoded)";
                    text.IsVisible = true;
                    break;

                case PreviewKind.Text:
                    text.Text = PreviewText(remote, bytes);
                    // A text file within the save cap is editable:
                    // Edit in external editor / Edit with CodeMirror.
                    save.IsVisible = remote.Length > 0 && bytes.LongLength <= DeviceFileIo.MaxTransfer;
                    text.IsVisible = true;
                    break;

                default:
                    // SvgImage / Archive / Binary (and RestrictedData) are shown as a
                    // notice — never an interpreted document.
                    text.Text = PreviewNotice(device, previewable, bytes.LongLength);
                    text.IsVisible = true;
                    break;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Failures after supersession are swallowed, so an old request never overwrites the
            // newer preview with an error.
            if (token.IsCancellationRequested)
                return;
            text.Text = $"Preview failed: {ex.Message}";
            text.IsVisible = true;
        }
    }

    /// <summary>Why a notice-only preview can't show the file. Protocol platforms
    /// are address-only by design — never dressed up as a drive.</summary>
    private static string PreviewNotice(
        RemoteFileDevice device, bool previewable, long size)
    {
        const string raw = "No safe preview yet — use Download to record it.";
        const string address = "No safe preview yet — use Values to inspect it.";
        const string app = "In-app";

        // A non-previewable file, or any ExternalDevice, always gets the Download notice
        // regardless of the switch below.
        if (!previewable || device.Platform == RemoteFilePlatform.ExternalDevice)
            return raw;

        return device.Platform switch
        {
            RemoteFilePlatform.Android =>
                device.TransferRoute == RemoteFileTransferRoute.LabFallback
                    ? raw
                    : $"{app} {FileFamilies.PlatformLabel(device.Platform)} cached "
                        + $"{ByteSizes.Compact((ulong)size)} - use Download to record it.",
            RemoteFilePlatform.Ios or RemoteFilePlatform.Ipados
                or RemoteFilePlatform.Msp or RemoteFilePlatform.D2xx
                or RemoteFilePlatform.MassStorage =>
                $"{app} {FileFamilies.PlatformLabel(device.Platform)} cached "
                    + $"{ByteSizes.Compact((ulong)size)} - use Download to record it.",
            RemoteFilePlatform.ApplePrivateDebug => address,
            RemoteFilePlatform.Xbdm => "No safe preview yet — use Recordings to review 1.ts.",
            _ => raw,
        };
    }

    /// <summary>A decoded preview, truncated to the preview cap with a marker.</summary>
    private static string PreviewText(string remote, byte[] bytes)
    {
        var decoded = FilePreview.Decode(bytes);
        // Truncation counts UTF-16 characters of the decoded string. If the cap were 1000, a
        // 1500-character decode would keep characters 0–999 and then the marker.
        if (decoded.Length <= FilePreview.MaxTextPreview)
            return decoded;
        return decoded[..FilePreview.MaxTextPreview]
            + $"\n\n… preview truncated at {FilePreview.MaxTextPreview} characters — "
            + "edit or download to read the full file";
    }

    private async void OnUp(object? sender, RoutedEventArgs e)
    {
        var list = this.FindControl<FileListControl>("List")!;
        // Residency before the click: an already-cached parent is
        // reached offline from memory — remembered listings, the same path
        // as back/forward — untouched by the radio guard. Stale cache is
        // corpus; the guard below still declines to refetch remote while
        // offline, leaving the cached listing on screen.
        if (list.Residency?.Resolve(FileFamilies.ParentPath(list.Path)) is CacheState.Cached)
        {
            list.Load(FileFamilies.ParentPath(list.Path));
            return;
        }
        // Navigation refetches the listing in place — blocked while
        // the intent is offline (explicit guard; the radio also refuses
        // transfers).
        if (!await RadioGuard.AdmitRemoteAsync(
                _vm?.Store, DeviceConnectionKind.Files, this,
                OnlineSuspend, OnlineResume))
            return;
        list.NavigateUp();
    }

    private async void OnOpenPath(object? sender, RoutedEventArgs e)
    {
        var path = this.FindControl<TextBox>("PathBox")!.Text?.Trim();
        if (string.IsNullOrEmpty(path))
            return;
        // A typed path that is already cached resolves offline from
        // memory, browser-style — no radio guard; anything
        // uncached stays remote and is guarded as usual.
        var list = this.FindControl<FileListControl>("List")!;
        // Only an uncached typed path reaches the guard; a refusal leaves the current listing in
        // place.
        if (list.Residency?.Resolve(path) is CacheState.Cached)
        {
            list.Load(path);
            return;
        }
        if (!await RadioGuard.AdmitRemoteAsync(
                _vm?.Store, DeviceConnectionKind.Files, this,
                OnlineSuspend, OnlineResume))
            return;
        list.Load(path);
    }

    private void OnPathKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            OnOpenPath(sender, e);
    }

    private void OnBack(object? sender, RoutedEventArgs e)
        => this.FindControl<FileListControl>("List")!.GoBack();

    private void OnForward(object? sender, RoutedEventArgs e)
        => this.FindControl<FileListControl>("List")!.GoForward();

    /// <summary>The "Files" action chip on a flood-family device card:
    /// rewrite that device's Saved node in place and go to the Files workspace —
    /// no new top-level section.</summary>
    public static Task OpenFilesAsync(DevicesViewModel vm, string id)
    {
        // Completes synchronously; the Task return only gives callers a uniform awaitable
        // signature.
        vm.OpenFilesFor(id);
        return Task.CompletedTask;
    }

    private async void OnDownload(object? sender, RoutedEventArgs e)
    {
        if (!await RadioGuard.AdmitRemoteAsync(
                _vm?.Store, DeviceConnectionKind.Files, this,
                OnlineSuspend, OnlineResume))
            return;
        try
        {
            var list = this.FindControl<FileListControl>("List")!;
            // Updates are posted to the UI thread, because Updated may be raised from the
            // transfer's thread while Status is a control property.
            var progress = Progress<TransferProgress>(p => list.Status = Describe(p));
            // The Downloads folder is preferred; StagingRoot is used only when the shell left
            // DownloadsRoot empty.
            var result = await list.DownloadSelectedAsync(
                string.IsNullOrEmpty(DownloadsRoot) ? StagingRoot : DownloadsRoot,
                progress,
                async name =>
                {
                    var box = new DownloadNameBox { NameText = { Text = name } };
                    // The first TrySetResult wins. Choosing and then closing yields the chosen
                    // name, and closing without choosing yields null.
                    var tcs = new TaskCompletionSource<string?>();
                    var window = new Window
                    {
                        Title = "Save as", Width = 320, SizeToContent = SizeToContent.Height,
                        CanResize = false, ShowInTaskbar = false,
                        Content = box,
                    };
                    box.Done = window.Close;
                    box.Chosen = n => tcs.TrySetResult(n);
                    window.Closed += (_, _) => tcs.TrySetResult(null);
                    await window.ShowDialog(this.GetWindow());
                    // ShowDialog has already returned, so the task is complete by now; null
                    // presumably means the user declined the name.
                    return await tcs.Task;
                });
            // A null result writes no status line.
            if (result is not null)
                // The status line names the staged
                // deterministic path and the Downloads copy.
                FilesView_StatusLine(
                    $"Downloaded {result.Bytes} bytes → {result.Target}"
                    + (result.DownloadPath is not null ? " → Downloads" : ""));
        }
        catch (Exception ex) { FilesView_StatusLine($"Download failed: {ex.Message}"); }
        // Raised after success and after failure alike, but not when the guard refused.
        OnlineChanged?.Invoke(this, EventArgs.Empty);
    }

    private TransferProgress Progress<T>(Action<TransferProgress> handler)
    {
        var progress = new TransferProgress();
        // The double cast through object lets the generic event payload be handed to a
        // TransferProgress handler.
        progress.Updated += (_, p) => Dispatcher.UIThread.Post(() => handler((TransferProgress)(object)p!));
        return progress;
    }

    private void OnEditExternal(object? sender, RoutedEventArgs e)
    {
        var list = this.FindControl<FileListControl>("List")!;
        // list.Editor doubles as the host's "local Files flow armed" gate —
        // the Sync route never creates one, so it takes a fresh
        // local editor over the pulled staging path instead.
        // Reuse the armed editor only when its flow is still the current one
        // — a new preview supersedes any older armed editor by id.
        var editor = list.Editor is { } current
                     && current.EditSourcePath == list.SelectedEntry?.Path
            ? current
            : list.PrepareEditor(StagingRoot);
        if (editor is null)
            return;
        try
        {
            var path = editor.OpenExternally();
            this.FindControl<TextBlock>("SaveStatus")!.Text =
                $"Opened {path} — run Save back after editing.";
        }
        catch (Exception ex) { this.FindControl<TextBlock>("SaveStatus")!.Text = ex.Message; }
    }

    private void OnEditInApp(object? sender, RoutedEventArgs e)
    {
        // Reuse the armed editor when its document is still shown (so a queued
        // result lands in the mounted surface); otherwise (re)create for the
        // current preview selection.
        var list = this.FindControl<FileListControl>("List")!;
        var path = this.FindControl<TextBlock>("PreviewPath")?.Text;
        // This compares against the shown preview path rather than the list selection, because the
        // mounted document is what must match.
        var editor = list.Editor is { } current && current.EditSourcePath == path
            ? current
            : list.PrepareEditor(StagingRoot);
        if (editor is null)
            return;
        var host = this.FindControl<Grid>("EditorHost")!;
        // The control is rebuilt only when the host isn't already showing this exact editor
        // instance, so a reused editor keeps its mounted surface.
        if (!ReferenceEquals(host.Children.OfType<CodeMirrorEditorControl>().FirstOrDefault()?.Editor, editor))
        {
            var control = new CodeMirrorEditorControl { Editor = editor };
            host.Children.Clear();
            host.Children.Add(control);
        }
        this.FindControl<ScrollViewer>("PreviewScroll")!.IsVisible = false;
        host.IsVisible = true;
        // Reload runs after mounting, so the loaded content reaches the visible surface.
        editor.Reload();
    }

    private void OnReloadRemote(object? sender, RoutedEventArgs e)
    {
        var list = this.FindControl<FileListControl>("List")!;
        var editor = list.Editor is { } current
                     && current.EditSourcePath == list.SelectedEntry?.Path
            ? current
            : list.PrepareEditor(StagingRoot);
        editor?.Reload();
    }

    private void OnCancelEdit(object? sender, RoutedEventArgs e)
    {
        var list = this.FindControl<FileListControl>("List")!;
        // Clearing Editor disarms the flow, so the next edit action prepares a fresh editor.
        list.Editor = null;
        this.FindControl<ScrollViewer>("PreviewScroll")!.IsVisible = true;
        this.FindControl<Grid>("EditorHost")!.IsVisible = false;
        this.FindControl<Grid>("EditorHost")!.Children.Clear();
        this.FindControl<Button>("ReloadButton")!.IsVisible = false;
        // An empty string is shown when nothing is selected.
        this.FindControl<TextBlock>("PreviewPath")!.Text = list.SelectedEntry?.Path ?? "";
        this.FindControl<TextBlock>("SaveStatus")!.Text = "";
    }

    private void OnSaveBack(object? sender, RoutedEventArgs e)
    {
        try
        {
            var list = this.FindControl<FileListControl>("List")!;
            // A null result means there was no armed edit to write back, not a failure.
            var result = list.SaveBack(StagingRoot);
            this.FindControl<TextBlock>("SaveStatus")!.Text =
                result is null ? "Nothing to save."
                : $"Saved {result.Bytes} bytes → {result.Target}.";
        }
        catch (Exception ex) { this.FindControl<TextBlock>("SaveStatus")!.Text = ex.Message; }
    }

    private async void OnDragDrop(object? sender, DragEventArgs e)
    {
        if (DevicesViewModel.IBeamDroppable(e))
        {
            var list = this.FindControl<FileListControl>("List")!;
            await DragDropHandler.DropToRemoteAsync(
                e, list.Remote, this.GetWindow(),
                async () =>
                {
                    // The listing is refreshed only if the guard admits; a refusal skips both the
                    // reload and OnlineChanged.
                    if (!await RadioGuard.AdmitRemoteAsync(
                            _vm?.Store, DeviceConnectionKind.Files, this,
                            OnlineSuspend, OnlineResume))
                        return;
                    list.Load(list.Path);
                    OnlineChanged?.Invoke(this, EventArgs.Empty);
                },
                // Staged natively to the Downloads copy; the remote
                // write-back stays guarded (the upload leg never runs).
                onDownloaded: async path =>
                {
                    var list = this.FindControl<FileListControl>("List")!;
                    // Emit the disk-route signal (QuickLook / Finder reveal).
                    list.DownloadDropped?.Invoke(list.Path, path);
                    await System.Threading.Tasks.Task.CompletedTask;
                    OnlineChanged?.Invoke(this, EventArgs.Empty);
                });
        }
    }

    /// <summary>
    /// Copy is offered only for droppable payloads, so other drags show as refused.
    /// </summary>
    private void OnDragOver(object? sender, DragEventArgs e) => e.DragEffects =
        DevicesViewModel.IBeamDroppable(e) ? DragDropEffects.Copy : DragDropEffects.None;

    /// <summary>One segment of the breadcrumb path bar: a separator chevron
    /// (hidden on the first segment), the folder as a link, an overflow button
    /// listing the folders between the root and here, and the current folder
    /// as plain text.</summary>
    private static readonly FuncDataTemplate<object> BreadcrumbSegmentTemplate =
        new((_, _) => BuildBreadcrumbSegment());

    private static Control BuildBreadcrumbSegment()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };

        var separator = new SymbolIcon
        {
            Symbol = Symbol.ChevronRight,
            IconVariant = IconVariant.Regular,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        separator.Bind(TemplatedControl.ForegroundProperty, separator.GetResourceObservable("TextSecondary"));
        // "!IsFirst" negates the bound value, so the chevron disappears only on the first segment.
        separator.Bind(Visual.IsVisibleProperty, new Binding("!IsFirst"));
        panel.Children.Add(separator);

        var link = new Button { Padding = new Thickness(7, 3, 7, 3) };
        link.Classes.Add("quiet");
        link.Bind(ContentControl.ContentProperty, new Binding("Name"));
        link.Bind(Button.CommandProperty, new Binding("NavigateCommand"));
        link.Bind(Visual.IsVisibleProperty, new Binding("IsLink"));
        panel.Children.Add(link);

        var overflow = new Button { Padding = new Thickness(7, 3, 7, 3) };
        overflow.Classes.Add("quiet");
        overflow.Bind(Visual.IsVisibleProperty, new Binding("IsOverflow"));
        AutomationProperties.SetName(overflow, "Folders between the root and here");
        var itemTheme = new ControlTheme(typeof(MenuItem))
        {
            BasedOn = Avalonia.Application.Current?.FindResource(typeof(MenuItem)) as ControlTheme,
        };
        itemTheme.Setters.Add(new Setter(HeaderedSelectingItemsControl.HeaderProperty, new Binding("Name")));
        itemTheme.Setters.Add(new Setter(MenuItem.CommandProperty, new Binding("NavigateCommand")));
        var flyout = new MenuFlyout { ItemContainerTheme = itemTheme };
        // The flyout sits outside the segment's tree, so the binding reaches the segment item
        // through the overflow button's DataContext.
        flyout.Bind(MenuFlyout.ItemsSourceProperty,
            new Binding("DataContext.OverflowItems") { Source = overflow });
        overflow.Flyout = flyout;
        var more = new SymbolIcon
        {
            Symbol = Symbol.MoreHorizontal,
            IconVariant = IconVariant.Regular,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        more.Bind(TemplatedControl.ForegroundProperty, more.GetResourceObservable("TextSecondary"));
        overflow.Content = more;
        panel.Children.Add(overflow);

        var current = new TextBlock
        {
            Padding = new Thickness(7, 3, 7, 3),
            VerticalAlignment = VerticalAlignment.Center,
        };
        current.Classes.Add("strong");
        current.Bind(TextBlock.TextProperty, new Binding("Name"));
        // Link, overflow button and plain text are separate children; the bound IsLink, IsOverflow
        // and IsCurrent flags decide which shows.
        current.Bind(Visual.IsVisibleProperty, new Binding("IsCurrent"));
        panel.Children.Add(current);

        return panel;
    }
}
