/*
 * Builds, in code, the visual tree for one photo tile: a button wrapping a square border whose
 * panel stacks a thumbnail, placeholder and error icons, an iCloud badge, a video duration badge
 * and a selection check button. Plain bindings resolve against the tile's own data item, while
 * PageBinding reaches the enclosing UserControl's DataContext for the open and toggle commands and
 * the tile size. The template calls BuildPhotoTile once per realized item, so each item gets its
 * own tree. Panel children draw in the order they are added, so the badges and check button sit
 * over the thumbnail.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

public sealed partial class PhotosView : UserControl
{
    /// <summary>
    /// The data argument is ignored: every value reaches the tile through bindings on the
    /// DataContext the template's root inherits.
    /// </summary>
    private static readonly FuncDataTemplate<object> PhotoTileTemplate =
        new((_, scope) => BuildPhotoTile(scope));

    /// <summary>
    /// Walks up to the nearest UserControl ancestor and binds into its DataContext, so
    /// PageBinding("TileSize") becomes the path "DataContext.TileSize" on that control rather than
    /// on the photo item.
    /// </summary>
    private static Binding PageBinding(string path) => new($"DataContext.{path}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
    };

    private static Button BuildPhotoTile(INameScope scope)
    {
        var tileButton = new Button();
        tileButton.Classes.Add("tileButton");
        tileButton.Bind(ToolTip.TipProperty, new Binding("DisplayName"));
        tileButton.Bind(AutomationProperties.NameProperty, new Binding("DisplayName"));
        tileButton.Bind(Button.CommandProperty, PageBinding("OpenPhotoCommand"));
        // An empty binding passes the item itself, so OpenPhotoCommand receives the photo that was
        // clicked.
        tileButton.Bind(Button.CommandParameterProperty, new Binding());

        var tile = new Border();
        tileButton.Content = tile;
        tile.Classes.Add("tile");
        // Adds or removes the "selected" style class as IsSelected changes, letting styles on
        // tile.selected restyle the border.
        tile.BindClass("selected", new Binding("IsSelected"), null);
        // Width and height share the one page value, so tiles stay square and all resize together.
        tile.Bind(Layoutable.WidthProperty, PageBinding("TileSize"));
        tile.Bind(Layoutable.HeightProperty, PageBinding("TileSize"));

        var content = new Panel();
        tile.Child = content;

        var thumbnail = new Image();
        content.Children.Add(thumbnail);
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        // UniformToFill crops the image to fill the square instead of letterboxing it.
        thumbnail.Stretch = Stretch.UniformToFill;
        // Hidden while Thumbnail is null so an empty image does not cover the icons beneath it.
        thumbnail.Bind(Visual.IsVisibleProperty, new Binding("Thumbnail") { Converter = ObjectConverters.IsNotNull });

        var placeholderIcon = new SymbolIcon();
        content.Children.Add(placeholderIcon);
        placeholderIcon.Symbol = Symbol.Image;
        placeholderIcon.IconVariant = IconVariant.Regular;
        placeholderIcon.FontSize = 28;
        placeholderIcon.HorizontalAlignment = HorizontalAlignment.Center;
        placeholderIcon.VerticalAlignment = VerticalAlignment.Center;
        // A resource observable, unlike a one-time lookup, updates the brush whenever the
        // resource's value changes.
        placeholderIcon.Bind(TemplatedControl.ForegroundProperty, placeholderIcon.GetResourceObservable("TextSecondary"));
        placeholderIcon.Bind(Visual.IsVisibleProperty, new Binding("ShowPlaceholder"));

        var errorIcon = new SymbolIcon();
        content.Children.Add(errorIcon);
        errorIcon.Symbol = Symbol.ErrorCircle;
        errorIcon.IconVariant = IconVariant.Filled;
        errorIcon.FontSize = 13;
        errorIcon.HorizontalAlignment = HorizontalAlignment.Left;
        errorIcon.VerticalAlignment = VerticalAlignment.Top;
        errorIcon.Margin = new Thickness(6);
        errorIcon.Bind(TemplatedControl.ForegroundProperty, errorIcon.GetResourceObservable("DangerOnSoft"));
        errorIcon.Bind(Visual.IsVisibleProperty, new Binding("HasError"));

        var cloudBadge = new Border();
        content.Children.Add(cloudBadge);
        cloudBadge.Name = "FromICloudBadge";
        // Setting Name alone does not add a control built in code to the template's name scope;
        // registering it makes lookups by this name find it.
        scope.Register("FromICloudBadge", cloudBadge);
        // Fixed ARGB brushes, not theme resources, so this badge looks the same in every theme.
        cloudBadge.Background = new ImmutableSolidColorBrush(0xFF2A78D6u);
        cloudBadge.BorderBrush = new ImmutableSolidColorBrush(0xE6FFFFFFu);
        cloudBadge.BorderThickness = new Thickness(1);
        cloudBadge.CornerRadius = new CornerRadius(9);
        cloudBadge.Padding = new Thickness(5, 1, 7, 1);
        cloudBadge.HorizontalAlignment = HorizontalAlignment.Left;
        cloudBadge.VerticalAlignment = VerticalAlignment.Bottom;
        cloudBadge.Margin = new Thickness(6);
        cloudBadge.Bind(Visual.IsVisibleProperty, new Binding("IsFromICloud"));

        var cloudRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        cloudBadge.Child = cloudRow;
        cloudRow.Children.Add(new SymbolIcon
        {
            Symbol = Symbol.Cloud,
            IconVariant = IconVariant.Regular,
            FontSize = 13,
            Foreground = new ImmutableSolidColorBrush(Colors.White),
            VerticalAlignment = VerticalAlignment.Center
        });
        cloudRow.Children.Add(new TextBlock
        {
            Text = "iCloud",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(Colors.White),
            VerticalAlignment = VerticalAlignment.Center
        });

        var videoBadge = new Border();
        content.Children.Add(videoBadge);
        // The background comes from a resource, unlike the iCloud badge's fixed colours.
        videoBadge.Bind(Border.BackgroundProperty, videoBadge.GetResourceObservable("ScrimBrush"));
        videoBadge.CornerRadius = new CornerRadius(6);
        videoBadge.Padding = new Thickness(5, 1, 5, 1);
        videoBadge.HorizontalAlignment = HorizontalAlignment.Right;
        videoBadge.VerticalAlignment = VerticalAlignment.Bottom;
        videoBadge.Margin = new Thickness(6);
        videoBadge.Bind(Visual.IsVisibleProperty, new Binding("IsVideo"));

        var videoRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        videoBadge.Child = videoRow;
        videoRow.Children.Add(new SymbolIcon
        {
            Symbol = Symbol.Play,
            IconVariant = IconVariant.Filled,
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        });
        var durationText = new TextBlock();
        videoRow.Children.Add(durationText);
        durationText.Classes.Add("caption");
        durationText.Classes.Add("numeric");
        // Bound as text the item already formats; the "numeric" class lets styles pick
        // number-friendly typography.
        durationText.Bind(TextBlock.TextProperty, new Binding("DurationText"));
        durationText.VerticalAlignment = VerticalAlignment.Center;

        // A nested button with its own command, so it toggles selection through
        // ToggleSelectionCommand while the surrounding tile opens the photo.
        var checkButton = new Button();
        content.Children.Add(checkButton);
        checkButton.Classes.Add("tileCheck");
        checkButton.BindClass("checked", new Binding("IsSelected"), null);
        // Kept out of the tab order so keyboard focus moves from tile to tile instead of stopping
        // twice per photo.
        checkButton.IsTabStop = false;
        checkButton.HorizontalAlignment = HorizontalAlignment.Right;
        checkButton.VerticalAlignment = VerticalAlignment.Top;
        checkButton.Margin = new Thickness(4);
        ToolTip.SetTip(checkButton, "Select");
        AutomationProperties.SetName(checkButton, "Select");
        checkButton.Bind(Button.CommandProperty, PageBinding("ToggleSelectionCommand"));
        // As with the tile, the item itself is the parameter, telling the page which photo to
        // toggle.
        checkButton.Bind(Button.CommandParameterProperty, new Binding());

        var checkContent = new Panel();
        checkButton.Content = checkContent;

        var uncheckedIcon = new SymbolIcon();
        checkContent.Children.Add(uncheckedIcon);
        uncheckedIcon.Symbol = Symbol.Circle;
        uncheckedIcon.IconVariant = IconVariant.Regular;
        uncheckedIcon.FontSize = 18;
        uncheckedIcon.Foreground = new ImmutableSolidColorBrush(Colors.White);
        // The leading "!" negates the bound bool, so exactly one of the two check icons shows for
        // any IsSelected value.
        uncheckedIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsSelected"));

        var checkedIcon = new SymbolIcon();
        checkContent.Children.Add(checkedIcon);
        checkedIcon.Symbol = Symbol.CheckmarkCircle;
        checkedIcon.IconVariant = IconVariant.Filled;
        checkedIcon.FontSize = 18;
        // The checked state takes the accent colour from resources, while the unchecked ring stays
        // white over the photo.
        checkedIcon.Bind(TemplatedControl.ForegroundProperty, checkedIcon.GetResourceObservable("AccentBrush"));
        checkedIcon.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));

        // The outer button is the template root; every other control hangs beneath it.
        return tileButton;
    }
}
