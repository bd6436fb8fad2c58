/*
 * Supplies the content views the main window hosts. Ten factory methods each return a new instance
 * of a prebuilt dialog or wizard view on every call. One method assembles a status row entirely in
 * code. That row holds no data of its own; every visible value comes from bindings resolved
 * against whatever object becomes its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Valdetec.Infrastructure;
using Valdetec.Devices;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.ViewModels;
using Valdetec.Desktop.Views;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using Microsoft.Extensions.DependencyInjection;

namespace Valdetec.Desktop;

public sealed partial class MainWindow : Window
{
    private static class ContentTemplates
    {
        /// <summary>
        /// Because each call constructs a new view, two hosts never share one view instance or its
        /// state.
        /// </summary>
        public static Control BuildUnlockDialog() => new UnlockDialogView();

        public static Control BuildExtractDialog() => new ExtractDialogView();

        public static Control BuildConfirmDialog() => new ConfirmDialogView();

        public static Control BuildBackupDestinationDialog() => new BackupDestinationDialogView();

        public static Control BuildArchivePasswordDialog() => new ArchivePasswordDialogView();

        public static Control BuildRestoreWizard() => new RestoreWizardView();

        public static Control BuildBackupEncryptionDialog() => new BackupEncryptionDialogView();

        public static Control BuildBackupRekeyDialog() => new BackupRekeyDialogView();

        public static Control BuildCloseChoiceDialog() => new CloseChoiceDialogView();

        public static Control BuildExportAllDialog() => new ExportAllDialogView();

        /// <summary>
        /// The data context must expose Accent (with Background and Foreground), Title,
        /// StatusSymbol, StatusText and Detail; a missing path leaves that part at its default
        /// value.
        /// </summary>
        public static Control BuildStatusEntry()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 9
            };

            // The fixed 26 by 26 tile sits in the Auto column, so that column is sized to the
            // tile.
            var tile = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(7)
            };
            grid.Children.Add(tile);
            tile.Classes.Add("iconTile");
            tile.Bind(Border.BackgroundProperty, new Binding("Accent.Background"));

            // The phone glyph is fixed; only its colour comes from the bound Accent.
            var tileIcon = new SymbolIcon
            {
                Symbol = Symbol.Phone,
                IconVariant = IconVariant.Filled,
                FontSize = 15
            };
            tile.Child = tileIcon;
            tileIcon.Bind(TemplatedControl.ForegroundProperty, new Binding("Accent.Foreground"));
            tileIcon.HorizontalAlignment = HorizontalAlignment.Center;
            tileIcon.VerticalAlignment = VerticalAlignment.Center;

            var details = new StackPanel();
            grid.Children.Add(details);
            // Column 1 is star-sized, so the details get the remaining width. That bounded width
            // is what lets the title's CharacterEllipsis trimming take effect.
            Grid.SetColumn(details, 1);
            details.Spacing = 1;
            details.VerticalAlignment = VerticalAlignment.Center;

            var title = new TextBlock();
            details.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.TextTrimming = TextTrimming.CharacterEllipsis;

            var statusLine = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            details.Children.Add(statusLine);

            var statusIcon = new SymbolIcon();
            statusLine.Children.Add(statusIcon);
            statusIcon.Bind(SymbolIcon.SymbolProperty, new Binding("StatusSymbol"));
            statusIcon.IconVariant = IconVariant.Regular;
            statusIcon.FontSize = 11;
            statusIcon.VerticalAlignment = VerticalAlignment.Center;
            // The brush is taken from an observable over the TextSecondary resource, so the icon
            // picks up later changes to that resource instead of keeping the first value it read.
            statusIcon.Bind(TemplatedControl.ForegroundProperty, statusIcon.GetResourceObservable("TextSecondary"));
            // The full status text appears only as this icon's tooltip; the caption beside it
            // shows Detail.
            statusIcon.Bind(ToolTip.TipProperty, new Binding("StatusText"));

            var caption = new TextBlock();
            statusLine.Children.Add(caption);
            // The caption and numeric classes let styles select this text block.
            caption.Classes.Add("caption");
            caption.Classes.Add("numeric");
            caption.Bind(TextBlock.TextProperty, new Binding("Detail"));
            caption.VerticalAlignment = VerticalAlignment.Center;

            return grid;
        }
    }
}
