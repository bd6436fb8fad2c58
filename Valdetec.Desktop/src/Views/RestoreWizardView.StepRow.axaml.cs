/*
 * Builds, in code, the row shown for each restore step: a round badge bound to the item's Number,
 * beside wrapping text bound to its Text. The template ignores both of its arguments and builds a
 * new control tree for every item, so bindings resolve against that row's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Valdetec.Desktop.Views;

public sealed partial class RestoreWizardView : UserControl
{

    public static readonly FuncDataTemplate<object> StepTemplate = new((_, _) => BuildStepRow());

    private static Control BuildStepRow()
    {
        var badgeText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        badgeText.Classes.Add("caption");
        // The resource bindings follow resource changes, such as a theme switch, instead of
        // copying the colour once.
        badgeText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AccentOnSoft");
        badgeText[!TextBlock.TextProperty] = new Binding("Number");

        // A radius of 10 is half the 20 side, which makes the badge a circle.
        var badge = new Border
        {
            Width = 20d,
            Height = 20d,
            CornerRadius = new CornerRadius(10d),
            VerticalAlignment = VerticalAlignment.Top,
            Child = badgeText
        };
        badge[!Border.BackgroundProperty] = new DynamicResourceExtension("AccentSoft");

        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(text, 1);
        text[!TextBlock.TextProperty] = new Binding("Text");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(22d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star))
            },
            ColumnSpacing = 8d
        };
        grid.Children.Add(badge);
        grid.Children.Add(text);
        return grid;
    }
}
