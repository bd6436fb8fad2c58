/*
 * Builds the main window and links it to the shell view model: a template for the in-window dialog
 * host, the views placed into the markup's hosts, the rules for closing the window, and the file
 * and folder pickers. The constructor prepares content before the markup loads, and Bind must then
 * run to fill the hosts and set the data context. Closing goes through OnClosing, which can cancel
 * the close and then hide the window to the tray, exit, or open a dialog through Dialogs.ShowAsync
 * and act on the answer. A set of version-card containers is kept, and each card is shown only
 * while it overlaps the visible part of RangeScrollViewer.
 */
using Avalonia.Input.Platform;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

using Avalonia.Platform.Storage;
using Valdetec.Desktop.Controls;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.ViewModels;
using Valdetec.Desktop.Views;

using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop;

/// <summary>
/// The main application window.
/// </summary>
public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        // Built before the markup's name scope exists, which completes as the markup loads: these
        // parts then skip registering their names.
        _shellContent = BuildShellContent();
        _settingsSurface = BuildSettingsSurface();
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // Nothing is tracked yet and the viewer may not be found, so this call changes nothing
        // until cards arrive through the handlers below.
        UpdateRanges();

        Opened += (_, _) =>
        {
            // Opened can fire more than once, so this guard attaches the handlers only once and no
            // event is handled twice.
            if (_bound)
            {
                return;
            }
            _bound = true;

            // Cards come and go as the items control prepares and clears containers, and the
            // tracked set follows those two events.
            if (this.FindControl<ItemsControl>("VersionCards") is { } versionCards)
            {
                versionCards.ContainerPrepared += (_, args) => TrackVersionCardLifecycle(args.Container);
                versionCards.ContainerClearing += (_, args) => UntrackVersionCardLifecycle(args.Container);
            }
            // Scrolling and resizing both move the viewport, so both re-run the visibility check.
            if (this.FindControl<Avalonia.Controls.ScrollViewer>("RangeScrollViewer") is { } range)
            {
                range.ScrollChanged += (_, _) => UpdateRanges();
                range.SizeChanged += (_, _) => UpdateRanges();
            }
        };
    }

    /// <summary>
    /// Template of the in-window dialog host: the window content, and above it a
    /// scrim holding a card with the current dialog and a close button.
    /// </summary>
    private static FuncControlTemplate<DialogHost> CreateDialogHostTemplate() =>
        new((host, scope) =>
        {
            // Binds against the templated parent, the DialogHost itself; a path starting with "!"
            // binds to the negated value.
            static Binding FromHost(string path) =>
                new(path) { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) };

            var root = new Grid();

            var contentPresenter = new ContentPresenter { Name = "PART_ContentPresenter" };
            // Registering the name lets lookups by name in the template scope find this part.
            scope.Register("PART_ContentPresenter", contentPresenter);
            contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            // The window content is disabled while a dialog is open, so it takes no input behind
            // the scrim.
            contentPresenter.Bind(InputElement.IsEnabledProperty, FromHost("!" + nameof(DialogHost.IsDialogOpen)));
            root.Children.Add(contentPresenter);

            var scrim = new Border();
            scrim.Bind(Border.BackgroundProperty, scrim.GetResourceObservable("ScrimBrush"));
            // The scrim shows only while a dialog is open; it holds the card, so the card hides
            // along with it.
            scrim.Bind(Visual.IsVisibleProperty, FromHost(nameof(DialogHost.IsDialogOpen)));
            root.Children.Add(scrim);

            var card = new Border
            {
                MaxWidth = 640,
                MaxHeight = 760,
                Margin = new Thickness(24),
                Padding = new Thickness(20),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            card.Classes.Add("card");
            card.Classes.Add("raised");
            // Tab and Shift+Tab wrap around inside the card, so keyboard focus cannot leave the
            // dialog for the disabled content beneath.
            KeyboardNavigation.SetTabNavigation(card, KeyboardNavigationMode.Cycle);
            scrim.Child = card;

            var layer = new Panel { ClipToBounds = false };
            card.Child = layer;

            var scroll = new Avalonia.Controls.ScrollViewer();
            scroll.Classes.Add("dialogScroll");
            layer.Children.Add(scroll);

            var dialogContent = new ContentControl
            {
                Name = "PART_DialogContent",
                Margin = new Thickness(4),
                ClipToBounds = false,
            };
            scope.Register("PART_DialogContent", dialogContent);
            // Turning off clipping here, on the layer and on any UserControl inside, lets a dialog
            // view draw past its own bounds.
            dialogContent.Bind(ContentControl.ContentProperty, FromHost(nameof(DialogHost.Dialog)));
            dialogContent.Styles.Add(new Style(x => x.Is<UserControl>())
            {
                Setters = { new Setter(Visual.ClipToBoundsProperty, false) },
            });
            // Each dialog view model type is mapped to the factory that builds its view; ShowAsync
            // puts the view model into Dialog, and this control picks the matching template.
            dialogContent.DataTemplates.Add(new FuncDataTemplate<UnlockDialogViewModel>((_, _) => CreateUnlockDialogView()));
            dialogContent.DataTemplates.Add(new FuncDataTemplate<ExtractDialogViewModel>((_, _) => CreateExtractDialogView()));
            dialogContent.DataTemplates.Add(new FuncDataTemplate<ConfirmDialogViewModel>((_, _) => CreateConfirmDialogView()));
            dialogContent.DataTemplates.Add(new FuncDataTemplate<BackupDestinationDialogViewModel>((_, _) => CreateBackupDestinationDialogView()));
            dialogContent.DataTemplates.Add(new FuncDataTemplate<ArchivePasswordDialogViewModel>((_, _) => CreateArchivePasswordDialogView()));
            dialogContent.DataTemplates.Add(new FuncDataTemplate<RestoreWizardViewModel>((_, _) => CreateRestoreWizardView()));
            dialogContent.DataTemplates.Add(new FuncDataTemplate<BackupEncryptionDialogViewModel>((_, _) => CreateBackupEncryptionDialogView()));
            dialogContent.DataTemplates.Add(new FuncDataTemplate<BackupRekeyDialogViewModel>((_, _) => CreateBackupRekeyDialogView()));
            dialogContent.DataTemplates.Add(new FuncDataTemplate<CloseChoiceDialogViewModel>((_, _) => CreateCloseChoiceDialogView()));
            dialogContent.DataTemplates.Add(new FuncDataTemplate<ExportAllDialogViewModel>((_, _) => CreateExportAllDialogView()));
            scroll.Content = dialogContent;

            // The negative right margin pushes the close button 4 units toward the card's edge,
            // and the frame's surface background keeps scrolled content from showing through
            // behind it.
            var closeFrame = new Border
            {
                Width = 32,
                Height = 32,
                Margin = new Thickness(0, 4, -4, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
            };
            closeFrame.Bind(Border.CornerRadiusProperty, closeFrame.GetResourceObservable("RadiusSm"));
            closeFrame.Bind(Border.BackgroundProperty, closeFrame.GetResourceObservable("SurfaceBackground"));
            layer.Children.Add(closeFrame);

            var closeButton = new Button
            {
                Name = "PART_CloseButton",
                Width = 32,
                Height = 32,
                Padding = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            // DialogHost.OnApplyTemplate finds this button by the registered name and wires its
            // Click to RequestDismiss.
            scope.Register("PART_CloseButton", closeButton);
            closeButton.Classes.Add("icon");
            closeButton.Bind(TemplatedControl.ForegroundProperty, closeButton.GetResourceObservable("TextSecondary"));
            var canDismiss = FromHost(nameof(DialogHost.Dialog) + "." + nameof(IDismissableDialog.CanDismiss));
            // When Dialog is null or has no CanDismiss, the binding path fails and the fallback of
            // false disables the button.
            canDismiss.FallbackValue = false;
            closeButton.Bind(InputElement.IsEnabledProperty, canDismiss);
            ToolTip.SetTip(closeButton, "Close (Esc)");
            AutomationProperties.SetName(closeButton, "Close");
            closeButton.Content = new SymbolIcon
            {
                Symbol = Symbol.Dismiss,
                IconVariant = IconVariant.Regular,
                FontSize = 16,
            };
            closeFrame.Child = closeButton;

            return root;
        });

    private bool _bound;
    private bool _exitRequested;
    private readonly Control _shellContent;
    private readonly Control _settingsSurface;
    private ShellViewModel? _shell;
    /// <summary>
    /// Holds the containers that are currently realized; adding one that is already present has no
    /// effect.
    /// </summary>
    private readonly HashSet<Control> _versionCards = [];

    /// <summary>The notification-area icon, when the system has one; closing can then hide the window instead.</summary>
    internal ITrayPresence? Tray { get; set; }

    /// <summary>Gives the window its shell and fills the hosts of the window's markup with their views.</summary>
    internal void Bind(ShellViewModel shell)
    {
        ArgumentNullException.ThrowIfNull(shell);
        _shell = shell;
        // The template is set here, before DataContext, so the dialog host has its parts before
        // the first binding pass.
        Dialogs.Template = CreateDialogHostTemplate();
        WelcomeHost.Content = CreateWelcomeView();
        SessionHost.Content = _shellContent;
        LibraryHost.Content = CreateManagedLibraryView();
        DeviceHost.Content = CreateDeviceView();
        RestoreInterruptionHost.Content = new RestoreInterruptionCard();
        SettingsHost.Content = _settingsSurface;
        // Every navigation entry gets the same sidebar item view whatever its type, and the true
        // flag lets the template reuse its controls.
        SessionNav.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateSidebarItem(), true);
        // Support's "copy" goes to this window's clipboard.
        shell.Settings.Support.CopyText = async text =>
        {
            // With no clipboard available, the copy does nothing and no error is raised.
            if (Clipboard is { } clipboard)
            {
                await clipboard.SetTextAsync(text);
            }
        };
        DataContext = shell;
    }

    private void OnDataContextChanged(object? sender, EventArgs e) => UpdateRanges();

    /// <summary>
    /// Keeps the tracked version cards' range in step with what the range viewer shows; without a
    /// viewer named RangeScrollViewer in the window there is nothing to follow.
    /// </summary>
    private void UpdateRanges()
    {
        if (this.FindControl<Avalonia.Controls.ScrollViewer>("RangeScrollViewer") is not { } range)
        {
            return;
        }
        foreach (var card in _versionCards)
        {
            // A card stays visible while its horizontal span overlaps the viewport, edges
            // included; with an offset of 100 and a width of 400, a card from 80 to 150 shows and
            // one from 520 to 700 hides.
            card.IsVisible = card.Bounds.Right >= range.Offset.X && card.Bounds.Left <= range.Offset.X + range.Viewport.Width;
        }
    }

    private void TrackVersionCardLifecycle(Control container)
    {
        _versionCards.Add(container);
        // The new card is checked at once so it does not wait for the next scroll or resize.
        UpdateRanges();
    }

    /// <summary>
    /// Cleared containers leave the set, so recycled controls are not checked against a viewport
    /// they no longer belong to.
    /// </summary>
    private void UntrackVersionCardLifecycle(Control container) => _versionCards.Remove(container);

    private static Control CreateUnlockDialogView() => ContentTemplates.BuildUnlockDialog();
    private static Control CreateExtractDialogView() => ContentTemplates.BuildExtractDialog();
    private static Control CreateConfirmDialogView() => ContentTemplates.BuildConfirmDialog();
    private static Control CreateBackupDestinationDialogView() => ContentTemplates.BuildBackupDestinationDialog();
    private static Control CreateArchivePasswordDialogView() => ContentTemplates.BuildArchivePasswordDialog();
    private static Control CreateRestoreWizardView() => ContentTemplates.BuildRestoreWizard();
    private static Control CreateBackupEncryptionDialogView() => ContentTemplates.BuildBackupEncryptionDialog();
    private static Control CreateBackupRekeyDialogView() => ContentTemplates.BuildBackupRekeyDialog();
    private static Control CreateCloseChoiceDialogView() => ContentTemplates.BuildCloseChoiceDialog();
    private static Control CreateExportAllDialogView() => ContentTemplates.BuildExportAllDialog();

    /// <summary>Shows the window again and puts it in front: a second start, or the tray's Open.</summary>
    internal void BringToFront()
    {
        Show();
        // A minimized window is restored before Activate, because activating alone may leave it
        // minimized.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    /// <summary>Closes the window for good, whatever closing is set to do, so the program ends.</summary>
    internal void RequestExit()
    {
        // The flag makes OnClosing let this close through instead of cancelling it again.
        _exitRequested = true;
        Close();
    }

    /// <summary>
    /// Where the system has a notification area, closing follows Settings: keep running there,
    /// exit, or ask (saving the answer while no choice is saved yet). Without one, closing exits.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // An exit request, a system with no tray, or a window with no shell bound yet all let the
        // close go ahead.
        if (_exitRequested || Tray is null || _shell is null)
        {
            return;
        }
        // Any value not matched here, such as Exit, leaves Cancel false, and the window closes.
        switch (_shell.Settings.CloseBehavior)
        {
            case CloseBehavior.KeepInTray:
                e.Cancel = true;
                HideToTray();
                break;
            case CloseBehavior.Standard or CloseBehavior.Ask:
                // The close must be cancelled now, because the dialog answers later; its answer
                // then hides the window or calls RequestExit.
                e.Cancel = true;
                _ = AskHowToCloseAsync(_shell.Settings);
                break;
        }
    }

    private async Task AskHowToCloseAsync(SettingsViewModel settings)
    {
        // The result is a CloseBehavior; anything besides KeepInTray or Exit counts as a
        // dismissal.
        var choice = await Dialogs.ShowAsync(new CloseChoiceDialogViewModel()).ConfigureAwait(true);
        if (choice is not (CloseBehavior.KeepInTray or CloseBehavior.Exit))
        {
            // Dismissed: the window stays open.
            return;
        }
        // Only Standard is overwritten, so with Ask kept the question comes back on every close.
        if (settings.CloseBehavior == CloseBehavior.Standard)
        {
            settings.CloseBehavior = choice;
        }
        if (choice == CloseBehavior.KeepInTray)
        {
            HideToTray();
        }
        else
        {
            RequestExit();
        }
    }

    private void HideToTray()
    {
        Hide();
        // The tray is told after the window hides, so it can react to the window being gone.
        Tray?.WindowHidden();
    }

    /// <summary>The folder picker the shell and its pages use; null when nothing was chosen.</summary>
    internal async Task<string?> PickFolderAsync()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            AllowMultiple = false,
        }).ConfigureAwait(true);
        // TryGetLocalPath can give null for an item without a local path, so null can mean either
        // "nothing chosen" or "no local path".
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    /// <summary>Picks a library archive to import.</summary>
    internal async Task<string?> PickArchiveAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a library archive",
            AllowMultiple = false,
        }).ConfigureAwait(true);
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    /// <summary>The save dialog: the request's title, suggested name and file type.</summary>
    internal async Task<string?> PickSaveFileAsync(SaveFileRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An empty extension gives no type filter; with ".zip" and "library", the pattern is
        // "*.zip", the suggested name is "library.zip" and the default extension is "zip".
        var type = request.Extension.Length == 0
            ? null
            : new[] { new FilePickerFileType(request.TypeName) { Patterns = ["*" + request.Extension] } };
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = request.Title,
            SuggestedFileName = request.SuggestedName + request.Extension,
            DefaultExtension = request.Extension.TrimStart('.'),
            FileTypeChoices = type,
            ShowOverwritePrompt = true,
        }).ConfigureAwait(true);
        // A cancelled save dialog returns null, and that null passes through.
        return file?.TryGetLocalPath();
    }
}
