/*
 * Builds a calendar entry header in code: an icon on the left and a stack of up to three text
 * lines on the right. All content comes from bindings by name (Icon, Title, Subtitle, Detail)
 * against whatever data context the returned control inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

public sealed partial class CalendarView : global::Avalonia.Controls.UserControl
{
    private static Control BuildEntryHeader()
    {
        // The Auto column fits the icon and the star column takes the remaining width, so the
        // wrapping texts wrap within it.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 6)
        };

        var icon = new SymbolIcon
        {
            IconVariant = IconVariant.Regular,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0)
        };
        icon.Bind(SymbolIcon.SymbolProperty, new Binding("Icon"));
        // Follows the TextSecondary resource through an observable, so the colour updates when the
        // resource changes.
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("TextSecondary"));
        grid.Children.Add(icon);

        var texts = new StackPanel { Spacing = 1 };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var title = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        var subtitle = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
        subtitle.Classes.Add("caption");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        // Hidden only when Subtitle is null; an empty string still leaves the line visible.
        subtitle.Bind(Visual.IsVisibleProperty, new Binding("Subtitle") { Converter = ObjectConverters.IsNotNull });
        texts.Children.Add(subtitle);

        var detail = new TextBlock();
        detail.Classes.Add("caption");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        // Hidden when Detail is null or empty.
        detail.Bind(Visual.IsVisibleProperty, new Binding("Detail") { Converter = StringConverters.IsNotNullOrEmpty });
        texts.Children.Add(detail);

        return grid;
    }
}
