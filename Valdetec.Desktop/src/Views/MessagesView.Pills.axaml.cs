namespace Valdetec.Desktop.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

/// <summary>
/// Routed-message feed. Rows carry small "pill" badges whose tooltip
/// holds extra detail.
/// </summary>
public sealed partial class MessagesView : UserControl
{

    /// <summary>Horizontal strip that lays out the pills of a row.</summary>
    private static readonly FuncTemplate<Panel?> PillPanelTemplate = new(() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 4,
    });

    /// <summary>A single pill: a text label with a tooltip.</summary>
    private static readonly FuncDataTemplate<object> PillTemplate = new((_, _) =>
    {
        var border = new Border();
        // The pill class lets styles select these borders.
        border.Classes.Add("pill");
        // Both bindings resolve against the item this template is built for, so any item exposing
        // Detail and Label works.
        border.Bind(ToolTip.TipProperty, new Binding("Detail"));

        var text = new TextBlock();
        border.Child = text;
        text.Bind(TextBlock.TextProperty, new Binding("Label"));
        // Keeps the label vertically centred inside the border.
        text.VerticalAlignment = VerticalAlignment.Center;

        return border;
    });
}
