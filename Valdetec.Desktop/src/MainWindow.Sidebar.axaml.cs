/*
 * Builds, in code rather than markup, the control tree for one entry of the main window's sidebar,
 * binding each visual part to a named property of its data context so one factory serves every
 * entry. The bindings are path strings, so a property renamed on the data context is not caught at
 * compile time. The remaining methods each return a new instance of one of the three views.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

using FluentIcons.Avalonia;
using FluentIcons.Common;

using Valdetec.Desktop.Views;

namespace Valdetec.Desktop;

/// <summary>
/// Main application window with left navigation sidebar.
/// </summary>
public sealed partial class MainWindow : Window
{
    private static Control CreateSidebarItem()
    {
        // Three columns: the icon tile sized to its content, the title taking the remaining width,
        // and a trailing slot sized to its content.
        Grid grid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 9,
        };
        grid.Bind(ToolTip.TipProperty, new Binding("Reason"));
        grid.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));

        Border tile = new();
        tile.Classes.Add("iconTile");
        tile.Bind(Border.BackgroundProperty, new Binding("Tint.Fill"));
        tile.Bind(Visual.OpacityProperty, new Binding("IconOpacity"));

        // The symbol and the image share this Panel, so they overlap inside the tile.
        // ShowSymbolIcon and HasRecoveredIcon decide which one shows.
        Panel iconPanel = new();

        SymbolIcon symbol = new()
        {
            IconVariant = IconVariant.Filled,
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        symbol.Bind(SymbolIcon.SymbolProperty, new Binding("Icon"));
        symbol.Bind(TemplatedControl.ForegroundProperty, new Binding("Tint.Glyph"));
        symbol.Bind(Visual.IsVisibleProperty, new Binding("ShowSymbolIcon"));
        iconPanel.Children.Add(symbol);

        // UniformToFill fills the tile and keeps the aspect ratio, cropping any overflow.
        Image artwork = new()
        {
            Stretch = Stretch.UniformToFill,
        };
        artwork.Bind(Image.SourceProperty, new Binding("RecoveredIcon"));
        artwork.Bind(Visual.IsVisibleProperty, new Binding("HasRecoveredIcon"));
        iconPanel.Children.Add(artwork);

        tile.Child = iconPanel;
        grid.Children.Add(tile);

        TextBlock title = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // The "muted" class is present only while IsDimmed is true.
        title.BindClass("muted", new Binding("IsDimmed"), null);
        grid.Children.Add(title);

        TextBlock count = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The count and the status icon both sit in column 2 and overlap there. HasCount and
        // ShowRailStatus decide which one is shown.
        Grid.SetColumn(count, 2);
        count.Classes.Add("caption");
        count.Classes.Add("numeric");
        count.Bind(TextBlock.TextProperty, new Binding("CountText"));
        count.Bind(Visual.IsVisibleProperty, new Binding("HasCount"));
        grid.Children.Add(count);

        SymbolIcon status = new()
        {
            IconVariant = IconVariant.Regular,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(status, 2);
        status.Bind(SymbolIcon.SymbolProperty, new Binding("StatusSymbol"));
        // The foreground follows the TextSecondary resource rather than a data-context property,
        // so it picks up changes to that resource.
        status.Bind(TemplatedControl.ForegroundProperty, status.GetResourceObservable("TextSecondary"));
        status.Bind(ToolTip.TipProperty, new Binding("RailStatusText"));
        status.Bind(Visual.IsVisibleProperty, new Binding("ShowRailStatus"));
        grid.Children.Add(status);

        return grid;
    }

    /// <summary>
    /// Each call creates a fresh view. Nothing here caches or reuses an instance.
    /// </summary>
    private static Control CreateWelcomeView() => new WelcomeView();

    private static Control CreateManagedLibraryView() => new ManagedLibraryView();

    private static Control CreateDeviceView() => new DeviceView();
}
