/*
 * Builds in code the controls behind the settings screen's lists: a row for each scan folder, a
 * picture for each light or dark color scheme, and the wrapping panels that lay out those
 * pictures. The static template properties are created once per type and wrap the private
 * builders. Each builder returns new controls on every call and fills them only through bindings
 * that name properties on the item's data context.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

public sealed partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Both lambda arguments are ignored and the true flag marks the template as recyclable, so one
    /// built row can later show another item; this works because every value in it comes from a
    /// binding, not from the item passed in.
    /// </summary>
    public static IDataTemplate ScanFolderItemTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildScanFolderItem(), true);

    /// <summary>
    /// Light and dark panels share BuildSchemePanel, but each call returns a new WrapPanel, so the
    /// two lists never share a panel.
    /// </summary>
    public static ITemplate<Panel?> LightSchemesPanelTemplate { get; } =
        new FuncTemplate<Panel?>(BuildSchemePanel);

    /// <summary>
    /// The group name string is the only difference between the light and dark picture templates.
    /// </summary>
    public static IDataTemplate LightSchemeTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildSchemePicture("LightScheme"), true);

    public static ITemplate<Panel?> DarkSchemesPanelTemplate { get; } =
        new FuncTemplate<Panel?>(BuildSchemePanel);

    public static IDataTemplate DarkSchemeTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildSchemePicture("DarkScheme"), true);

    private static Control BuildScanFolderItem()
    {
        var root = new StackPanel();

        var header = new TextBlock
        {
            Margin = new Thickness(12, 10, 12, 0)
        };
        header.Classes.Add("caption");
        header.Classes.Add("strong");
        header.Bind(TextBlock.TextProperty, new Binding("GroupHeading"));
        // The caption row is hidden whenever GroupHeading is null, so items without a header take no
        // vertical space.
        header.Bind(Visual.IsVisibleProperty, new Binding("GroupHeading") { Converter = ObjectConverters.IsNotNull });
        root.Children.Add(header);

        // The icon and Open columns size to their content and the details column takes the rest.
        // The last column is fixed at 30, so it keeps its width even when the remove button is
        // hidden, and Open buttons stay lined up across rows.
        var row = new Grid
        {
            Margin = new Thickness(12, 9, 6, 9),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,30"),
            ColumnSpacing = 10
        };
        root.Children.Add(row);

        var folderIcon = new SymbolIcon
        {
            Symbol = Symbol.Folder,
            IconVariant = IconVariant.Regular,
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0)
        };
        // Foreground follows the TextSecondary resource as an observable, so the icon picks up a
        // new value when that resource changes.
        folderIcon.Bind(TemplatedControl.ForegroundProperty, folderIcon.GetResourceObservable("TextSecondary"));
        row.Children.Add(folderIcon);

        var details = new StackPanel
        {
            Spacing = 1
        };
        Grid.SetColumn(details, 1);
        row.Children.Add(details);

        // A wrap panel lets the status caption move below the name when the row is too narrow for
        // both.
        var titleLine = new WrapPanel
        {
            Orientation = Orientation.Horizontal
        };
        details.Children.Add(titleLine);

        var name = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 8, 0)
        };
        name.Classes.Add("strong");
        name.Bind(TextBlock.TextProperty, new Binding("Label"));
        titleLine.Children.Add(name);

        var detail = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        detail.Classes.Add("caption");
        detail.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        titleLine.Children.Add(detail);

        // A selectable block lets the user select and copy the folder path.
        var path = new SelectableTextBlock();
        path.Classes.Add("path");
        path.Bind(TextBlock.TextProperty, new Binding("Path") { Converter = PathText.Wrapping });
        details.Children.Add(path);

        var openButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Content = "Open"
        };
        Grid.SetColumn(openButton, 2);
        openButton.Classes.Add("quiet");
        openButton.Bind(Button.CommandProperty, new Binding("OpenCommand"));
        row.Children.Add(openButton);

        var removeButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(removeButton, 3);
        removeButton.Classes.Add("icon");
        removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        // When CanRemove is false only the button is hidden, and its fixed-width column stays.
        removeButton.Bind(Visual.IsVisibleProperty, new Binding("CanRemove"));
        ToolTip.SetTip(removeButton, "Stop scanning this folder");
        AutomationProperties.SetName(removeButton, "Remove scan folder");
        removeButton.Content = new SymbolIcon
        {
            Symbol = Symbol.Delete,
            IconVariant = IconVariant.Regular,
            FontSize = 13
        };
        row.Children.Add(removeButton);

        return root;
    }

    private static Panel BuildSchemePanel()
    {
        var panel = new WrapPanel();
        // Both spacings are 12 in each direction, set at template priority, which ranks below a
        // local value set on the panel.
        panel.SetValue(WrapPanel.ItemSpacingProperty, 12d, BindingPriority.Template);
        panel.SetValue(WrapPanel.LineSpacingProperty, 12d, BindingPriority.Template);
        return panel;
    }

    private static Control BuildSchemePicture(string groupName)
    {
        return new ColorSchemePicture
        {
            GroupName = groupName
        };
    }
}
