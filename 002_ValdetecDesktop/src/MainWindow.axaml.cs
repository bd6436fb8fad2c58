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

using Valdetec.Desktop.Controls;
using Valdetec.Desktop.ViewModels;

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
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        UpdateRanges();

        // Opened can fire again if the window is reopened; the flag keeps the container and scroll
        // handlers from being subscribed twice.
        Opened += (_, _) =>
        {
            if (_bound)
            {
                return;
            }
            _bound = true;

            // Named parts may be absent, so each lookup is skipped rather than throwing.
            if (this.FindControl<ItemsControl>("VersionCards") is { } versionCards)
            {
                versionCards.ContainerPrepared += (_, args) => TrackVersionCardLifecycle(args.Container);
                versionCards.ContainerClearing += (_, args) => UntrackVersionCardLifecycle(args.Container);
            }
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
            // Resolves against the DialogHost being templated, so template parts follow its
            // IsDialogOpen and Dialog values.
            static Binding FromHost(string path) =>
                new(path) { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) };

            var root = new Grid();

            var contentPresenter = new ContentPresenter { Name = "PART_ContentPresenter" };
            scope.Register("PART_ContentPresenter", contentPresenter);
            contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            // The window content is disabled while a dialog is open, so the background takes no
            // input behind the scrim.
            contentPresenter.Bind(InputElement.IsEnabledProperty, FromHost("!" + nameof(DialogHost.IsDialogOpen)));
            root.Children.Add(contentPresenter);

            var scrim = new Border();
            scrim.Bind(Border.BackgroundProperty, scrim.GetResourceObservable("ScrimBrush"));
            // The card is the scrim's child, so hiding the scrim also hides the dialog.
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
            // Tab cycles within the card and does not move focus into the disabled content behind
            // it.
            KeyboardNavigation.SetTabNavigation(card, KeyboardNavigationMode.Cycle);
            scrim.Child = card;

            // The scroll viewer and close button overlap in this panel. Clipping is off so the
            // close frame's -4 right margin can reach past the edge.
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
            // The view comes from the data templates below, chosen by the dialog view model's
            // type. Each match builds a new view.
            dialogContent.Bind(ContentControl.ContentProperty, FromHost(nameof(DialogHost.Dialog)));
            // Dialog views are unclipped as well, matching the unclipped content control and
            // layer.
            dialogContent.Styles.Add(new Style(x => x.Is<UserControl>())
            {
                Setters = { new Setter(Visual.ClipToBoundsProperty, false) },
            });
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

            // The close button sits outside the scroll viewer and stays fixed at the top-right
            // while the dialog scrolls. Its surface background keeps scrolled content from showing
            // through.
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
            scope.Register("PART_CloseButton", closeButton);
            closeButton.Classes.Add("icon");
            closeButton.Bind(TemplatedControl.ForegroundProperty, closeButton.GetResourceObservable("TextSecondary"));
            // Binds to Dialog.CanDismiss. When Dialog is null or has no CanDismiss, the fallback
            // of false disables the button.
            var canDismiss = FromHost(nameof(DialogHost.Dialog) + "." + nameof(IDismissableDialog.CanDismiss));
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
}
