/*
 * Builds, in code rather than markup, the templates for a selectable person row, a section header
 * and a horizontal strip of photo tiles. Each control gets its values through string-path
 * bindings, so it shows whatever item becomes its data context, and the bound property names must
 * match that item's members.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Cloud;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

public sealed partial class PhotosView : UserControl
{
    /// <summary>
    /// The whole row is a CheckBox, so clicking anywhere on it toggles selection.
    /// </summary>
    private static Control BuildPersonRow()
    {
        var row = new CheckBox();
        row.Classes.Add("personRow");
        // TwoWay lets a click write the new state back to IsSelected on the item.
        row.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        row.Bind(ToolTip.TipProperty, new Binding("Name"));
        row.Bind(AutomationProperties.NameProperty, new Binding("Name"));

        // The avatar and count take only the width they need, and the name stretches to fill the
        // rest.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10,
        };
        row.Content = grid;

        // A corner radius of half the 36 size, together with ClipToBounds, crops the avatar to a
        // circle.
        var avatar = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            ClipToBounds = true,
        };
        // A resource observable lets the background follow theme changes.
        avatar.Bind(Border.BackgroundProperty, avatar.GetResourceObservable("SidebarBackground"));
        grid.Children.Add(avatar);

        var avatarPanel = new Panel();
        avatar.Child = avatarPanel;

        var placeholder = new SymbolIcon
        {
            Symbol = Symbol.Person,
            IconVariant = IconVariant.Regular,
            FontSize = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        placeholder.Bind(TemplatedControl.ForegroundProperty, placeholder.GetResourceObservable("TextSecondary"));
        avatarPanel.Children.Add(placeholder);

        // The photo is added after the placeholder, so it draws on top of it; while Thumbnail is
        // null, the person icon shows through.
        var photo = new Image { Stretch = Stretch.UniformToFill };
        photo.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        avatarPanel.Children.Add(photo);

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(name, 1);
        // The "!" negates HasName, so the muted class applies only to people without a name.
        name.BindClass("muted", new Binding("!HasName"), null);
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        grid.Children.Add(name);

        var count = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(count, 2);
        count.Classes.Add("caption");
        count.Classes.Add("numeric");
        count.Bind(TextBlock.TextProperty, new Binding("PhotoCount"));
        grid.Children.Add(count);

        return row;
    }

    private static Control BuildSectionHeader()
    {
        var header = new TextBlock { Margin = new Thickness(2, 14, 0, 4) };
        header.Classes.Add("h2");
        header.Bind(TextBlock.TextProperty, new Binding("Header"));
        return header;
    }

    private static Control BuildTileStrip()
    {
        var strip = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(BuildTileStripPanel),
            ItemTemplate = new FuncDataTemplate<TileViewModel>((_, scope) => BuildPhotoTile(scope)),
        };
        strip.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tiles"));
        return strip;
    }

    private static Panel BuildTileStripPanel()
    {
        // The tiles sit in a single row 6 pixels apart and do not wrap.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
    }
}
