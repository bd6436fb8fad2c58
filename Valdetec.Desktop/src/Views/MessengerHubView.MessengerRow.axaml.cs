/*
 * Builds in code, not markup, the row shown for each messenger entry in the hub. The row is a wide
 * quiet button holding an icon tile plus title and status text, with a small folder button beside
 * it. Display values bind to the row's own data context. Both commands come from the enclosing
 * UserControl's data context through HubBinding, and each button passes the row item as its
 * command parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

public sealed partial class MessengerHubView : UserControl
{
    private const Symbol ShowInFileSystemSymbol = Symbol.FolderOpen;

    /// <summary>
    /// Walks up the visual tree to the nearest UserControl and reads a path under its DataContext.
    /// For example, "ShowFilesCommand" becomes "DataContext.ShowFilesCommand" on the hub view, so a
    /// row whose own data context is an entry can still reach hub-level commands.
    /// </summary>
    private static Binding HubBinding(string path) => new Binding("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
    };

    private static Control BuildMessengerRow()
    {
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 9,
            MinHeight = 52
        };
        // Opacity and tooltip are set on the root, so they cover the whole row, both buttons
        // included.
        root.Bind(Visual.OpacityProperty, new Binding("RowOpacity"));
        root.Bind(ToolTip.TipProperty, new Binding("TechnicalDetails"));

        var openButton = new Button { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        openButton.Classes.Add("quiet");
        openButton.Bind(Button.CommandProperty, HubBinding("SelectDiagnosticSourceCommand"));
        // An empty Binding passes the row's own DataContext, so the hub command knows which entry
        // was clicked.
        openButton.Bind(Button.CommandParameterProperty, new Binding());
        // With no column set, the button sits in column 0, the star column, and takes all width
        // the Auto column leaves.
        root.Children.Add(openButton);

        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(42, GridUnitType.Pixel),
                new ColumnDefinition(1, GridUnitType.Star)
            },
            ColumnSpacing = 9
        };
        openButton.Content = content;

        // The 38-pixel tile sits inside the 42-pixel column. ClipToBounds crops the image to the
        // 10-pixel rounded corners.
        var iconBorder = new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true
        };
        iconBorder.Bind(Border.BackgroundProperty, new Binding("AccentBrush"));
        content.Children.Add(iconBorder);

        var iconPanel = new Panel();
        iconBorder.Child = iconPanel;

        var symbolIcon = new SymbolIcon
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 21,
            IconVariant = IconVariant.Filled
        };
        symbolIcon.Bind(TemplatedControl.ForegroundProperty, new Binding("AccentForegroundBrush"));
        symbolIcon.Bind(SymbolIcon.SymbolProperty, new Binding("FallbackIcon"));
        symbolIcon.Bind(Visual.IsVisibleProperty, new Binding("ShowFallbackIcon"));
        iconPanel.Children.Add(symbolIcon);

        // This image is added after the symbol, so when HasIcon and ShowFallbackIcon are both
        // true, the image draws over the symbol.
        var iconImage = new Image { Stretch = Stretch.UniformToFill };
        iconImage.Bind(Image.SourceProperty, new Binding("Icon"));
        iconImage.Bind(Visual.IsVisibleProperty, new Binding("HasIcon"));
        iconPanel.Children.Add(iconImage);

        var textPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1
        };
        Grid.SetColumn(textPanel, 1);
        content.Children.Add(textPanel);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        textPanel.Children.Add(title);

        // Long status text wraps and stops at two lines, so row height stays bounded above the
        // 52-pixel minimum.
        var summary = new TextBlock
        {
            MaxLines = 2,
            TextWrapping = TextWrapping.Wrap
        };
        summary.Classes.Add("caption");
        summary.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        textPanel.Children.Add(summary);

        var showFilesButton = new Button
        {
            Padding = new Thickness(6),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The button goes in the root's Auto column, which is sized to it. When CanShowFiles hides
        // it, the button adds no width of its own.
        Grid.SetColumn(showFilesButton, 1);
        showFilesButton.Classes.Add("quiet");
        showFilesButton.Bind(Visual.IsVisibleProperty, new Binding("CanShowFiles"));
        showFilesButton.Bind(Button.CommandProperty, HubBinding("ShowFilesCommand"));
        showFilesButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(showFilesButton, "Show this app's backed-up files in File System.");
        showFilesButton.Content = new SymbolIcon
        {
            Symbol = ShowInFileSystemSymbol,
            IconVariant = IconVariant.Regular,
            FontSize = 16
        };
        root.Children.Add(showFilesButton);

        return root;
    }
}
