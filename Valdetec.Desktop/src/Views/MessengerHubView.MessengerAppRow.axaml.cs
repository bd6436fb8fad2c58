/*
 * Builds the visual row used as the item template for each messenger app in the hub, entirely in
 * code rather than markup. The template ignores its arguments and calls BuildMessengerAppRow for
 * each item, which returns a new three-column grid: a badge, a name and status stack, and a files
 * button. Every binding path is resolved against the DataContext the items host assigns to the
 * row. The button's command comes from the enclosing view's DataContext, and the row's own item is
 * passed as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

/// <summary>
/// The Messenger Hub surface: one row per messenger app with its icon, name and status,
/// plus a shortcut to the app's backed-up files.
/// </summary>
public sealed partial class MessengerHubView : UserControl
{
    /// <summary>
    /// Loads the markup paired with this view into this instance.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>Row template for a single messenger app.</summary>
    internal static readonly IDataTemplate MessengerAppTemplate =
        new FuncDataTemplate<object>((_, _) => BuildMessengerAppRow());

    /// <summary>
    /// All paths are relative, so one row layout serves any item that exposes these property names.
    /// </summary>
    private static Control BuildMessengerAppRow()
    {
        // The 36 px column leaves 1 px either side of the 34 px badge. The star column gives the
        // text all remaining width, so trimming happens there. The Auto column sizes to the
        // button.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(36, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 9,
            MinHeight = 46,
        };
        // The row's dimming and its hover tooltip both come from the item, so no extra controls
        // are needed to show either.
        row.Bind(Visual.OpacityProperty, new Binding("RowOpacity"));
        row.Bind(ToolTip.TipProperty, new Binding("TechnicalDetails"));

        // App badge: a symbol or the app's own image, clipped to a rounded square.
        var symbolIcon = new SymbolIcon
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 21,
            IconVariant = IconVariant.Filled,
        };
        symbolIcon.Bind(TemplatedControl.ForegroundProperty, new Binding("AccentForegroundBrush"));
        symbolIcon.Bind(SymbolIcon.SymbolProperty, new Binding("FallbackIcon"));
        // The symbol and the image share one Panel cell, so the two visibility flags decide what
        // shows. If both flags are true, the image draws on top because it was added later.
        symbolIcon.Bind(Visual.IsVisibleProperty, new Binding("ShowFallbackIcon"));

        var appImage = new Image { Stretch = Stretch.UniformToFill };
        appImage.Bind(Image.SourceProperty, new Binding("Icon"));
        appImage.Bind(Visual.IsVisibleProperty, new Binding("HasIcon"));

        // With ClipToBounds set, the rounded corners also crop the UniformToFill image, which can
        // overflow the square.
        var badge = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(9),
            ClipToBounds = true,
            Child = new Panel { Children = { symbolIcon, appImage } },
        };
        badge.Bind(Border.BackgroundProperty, new Binding("AccentBrush"));
        row.Children.Add(badge);

        // Name and status.
        var texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1,
        };
        // The badge needs no SetColumn call because column 0 is the default.
        Grid.SetColumn(texts, 1);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        var caption = new TextBlock
        {
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        texts.Children.Add(caption);
        row.Children.Add(texts);

        // Shortcut to the app's backed-up files.
        var backupsButton = new Button
        {
            Padding = new Thickness(6),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new SymbolIcon
            {
                Symbol = Symbol.ArrowUpRight,
                IconVariant = IconVariant.Regular,
                FontSize = 16,
            },
        };
        Grid.SetColumn(backupsButton, 2);
        backupsButton.Classes.Add("quiet");
        backupsButton.Bind(Visual.IsVisibleProperty, new Binding("CanShowFiles"));
        // The row's DataContext is the app item, so the command is looked up on the nearest
        // UserControl ancestor's DataContext instead.
        backupsButton.Bind(Button.CommandProperty, new Binding("DataContext.ShowFilesCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        });
        // An empty-path binding hands the row's own item to the command as its parameter.
        backupsButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(backupsButton, "Show this app's backed-up files in File System.");
        row.Children.Add(backupsButton);

        return row;
    }
}
