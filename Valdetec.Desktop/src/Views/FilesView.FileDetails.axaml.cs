/*
 * Builds in code, with no markup, the details panel for one staged file. Every changing value
 * comes from a binding by property name, resolved against the DataContext the panel inherits, so
 * it shows data only once placed where that context is a file item. A vertical stack holds a
 * title, a status pill, a four-row facts grid, and labelled sections for path, file ID,
 * permissions, encryption and stored location. Label makes each caption, setting its grid row only
 * when it goes in the facts grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

/// <summary>The staged-files view.</summary>
public sealed partial class FilesView : UserControl
{
    /// <summary>Builds the details panel shown for a staged file.</summary>
    internal static Control BuildFileDetails()
    {
        var details = new StackPanel { Spacing = 12 };

        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Classes.Add("h2");
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        details.Children.Add(title);

        var status = new Border { HorizontalAlignment = HorizontalAlignment.Stretch };
        status.Classes.Add("pill");
        status.Classes.Add("block");
        // Each of the three classes is applied only while its bound property is true, so the
        // pill's colour follows the item; nothing here keeps two of them from being true together,
        // and then both classes are applied at once.
        status.BindClass("success", new Binding("ContentIsRecoverable"), null);
        status.BindClass("danger", new Binding("ContentIsLost"), null);
        status.BindClass("warning", new Binding("ContentNeedsAttention"), null);
        details.Children.Add(status);

        var statusGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 6,
        };
        // The grid inside the pill gives the icon an Auto column and the text the star column, so
        // long status text wraps in the width left after the icon.
        status.Child = statusGrid;

        var statusIcon = new SymbolIcon { IconVariant = IconVariant.Regular, FontSize = 14 };
        statusIcon.Classes.Add("glyph");
        statusIcon.Bind(SymbolIcon.SymbolProperty, new Binding("ContentSymbol"));
        // The icon gets no column and so stays in column 0.
        statusGrid.Children.Add(statusIcon);

        var statusText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(statusText, 1);
        statusText.Bind(TextBlock.TextProperty, new Binding("ContentStatus"));
        statusGrid.Children.Add(statusText);

        // The first column is a fixed 84 wide so the captions line up. Its four rows match the
        // rows 0 to 3 passed to Label below.
        var facts = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("84,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 8,
        };
        facts.Classes.Add("facts");
        details.Children.Add(facts);

        // Neither the Type caption nor its value sets a row, so both sit in row 0 by default.
        facts.Children.Add(Label("Type", 0));
        var typeValue = new TextBlock();
        Grid.SetColumn(typeValue, 1);
        typeValue.Classes.Add("value");
        typeValue.Bind(TextBlock.TextProperty, new Binding("TypeText"));
        facts.Children.Add(typeValue);

        facts.Children.Add(Label("Size", 1));
        var sizeValue = new TextBlock();
        Grid.SetRow(sizeValue, 1);
        Grid.SetColumn(sizeValue, 1);
        sizeValue.Classes.Add("value");
        sizeValue.Classes.Add("numeric");
        sizeValue.Bind(TextBlock.TextProperty, new Binding("SizeText"));
        facts.Children.Add(sizeValue);

        facts.Children.Add(Label("Modified", 2));
        var modifiedValue = new TextBlock();
        Grid.SetRow(modifiedValue, 2);
        Grid.SetColumn(modifiedValue, 1);
        modifiedValue.Classes.Add("value");
        modifiedValue.Classes.Add("numeric");
        modifiedValue.Bind(TextBlock.TextProperty, new Binding("ModifiedText"));
        facts.Children.Add(modifiedValue);

        facts.Children.Add(Label("Domain", 3));
        // Domain, path, file ID and stored location use SelectableTextBlock so their text can be
        // selected and copied. SelectableTextBlock derives from TextBlock, so binding
        // TextBlock.TextProperty works on it.
        var domainValue = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(domainValue, 3);
        Grid.SetColumn(domainValue, 1);
        domainValue.Classes.Add("value");
        domainValue.Bind(TextBlock.TextProperty, new Binding("Domain"));
        facts.Children.Add(domainValue);

        var pathSection = new StackPanel { Spacing = 4 };
        pathSection.Children.Add(Label("Path"));
        var pathValue = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
        pathValue.Classes.Add("value");
        pathValue.Classes.Add("mono");
        // The path goes through the PathText.Wrapping converter before display; the stored
        // location below uses the same converter.
        pathValue.Bind(TextBlock.TextProperty, new Binding("RelativePath") { Converter = PathText.Wrapping });
        pathSection.Children.Add(pathValue);
        details.Children.Add(pathSection);

        var idSection = new StackPanel { Spacing = 4 };
        idSection.Children.Add(Label("File ID"));
        var idValue = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
        idValue.Classes.Add("value");
        idValue.Classes.Add("mono");
        idValue.Bind(TextBlock.TextProperty, new Binding("FileIdText"));
        idSection.Children.Add(idValue);
        details.Children.Add(idSection);

        var permissionsSection = new StackPanel { Spacing = 4 };
        permissionsSection.Children.Add(Label("Permissions"));
        var permissionsValue = new TextBlock();
        permissionsValue.Classes.Add("value");
        permissionsValue.Classes.Add("mono");
        permissionsValue.Bind(TextBlock.TextProperty, new Binding("ModeText"));
        permissionsSection.Children.Add(permissionsValue);
        details.Children.Add(permissionsSection);

        var encryptionSection = new StackPanel { Spacing = 4 };
        encryptionSection.Children.Add(Label("Encryption"));
        var encryptionRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        var encryptionIcon = new SymbolIcon
        {
            IconVariant = IconVariant.Regular,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        encryptionIcon.Bind(SymbolIcon.SymbolProperty, new Binding("ProtectionSymbol"));
        // The foreground is bound to a resource observable rather than a value read once. It
        // resolves "TextSecondary" from the icon's place in the tree and updates if that resource
        // changes, for example on a theme switch.
        encryptionIcon.Bind(TemplatedControl.ForegroundProperty, encryptionIcon.GetResourceObservable("TextSecondary"));
        encryptionRow.Children.Add(encryptionIcon);
        var encryptionText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        encryptionText.Classes.Add("value");
        encryptionText.Bind(TextBlock.TextProperty, new Binding("ProtectionText"));
        encryptionRow.Children.Add(encryptionText);
        encryptionSection.Children.Add(encryptionRow);
        details.Children.Add(encryptionSection);

        var storedSection = new StackPanel { Spacing = 4 };
        // The whole section is hidden while BlobPath is null. An empty string is not null, so it
        // would still show the section.
        storedSection.Bind(Visual.IsVisibleProperty, new Binding("BlobPath") { Converter = ObjectConverters.IsNotNull });
        storedSection.Children.Add(Label("Stored at"));
        var storedValue = new SelectableTextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        storedValue.Classes.Add("value");
        storedValue.Classes.Add("mono");
        storedValue.Bind(TextBlock.TextProperty, new Binding("BlobPath") { Converter = PathText.Wrapping });
        storedSection.Children.Add(storedValue);
        details.Children.Add(storedSection);

        return details;
    }

    /// <summary>
    /// Creates a caption with the "label" class, always in column 0. Row 0 is the default for
    /// Grid.Row, so captions outside the facts grid, such as Path and File ID, are called without a
    /// row and never get the attached property set.
    /// </summary>
    private static TextBlock Label(string text, int row = 0)
    {
        var label = new TextBlock { Text = text };
        label.Classes.Add("label");
        if (row != 0)
        {
            Grid.SetRow(label, row);
        }

        return label;
    }
}
