/*
 * Builds in code the templates for the calendar view's item lists: a horizontal segment selector
 * for view modes, calendar rows grouped under headers with a colored check box, a seven-column
 * weekday header and a seven-by-six month grid. Each template is a static factory shared by all
 * instances. Every control it creates takes its values by binding to the item's data context.
 * Segment buttons send clicks to the enclosing user control's view model command.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

/// <summary>
/// Vista de calendario.
/// </summary>
public sealed partial class CalendarView : UserControl
{
    // Panel horizontal del selector de vista.
    private static readonly FuncTemplate<Panel?> SegmentPanelTemplate = new(() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 2
    });

    // Botón de segmento del selector de vista.
    private static readonly FuncDataTemplate<object> SegmentTemplate = new((_, _) =>
    {
        var button = new Button();
        button.Classes.Add("segment");
        // The "selected" class follows the item's IsSelected value, so the current mode is styled
        // through the class rather than button state.
        button.BindClass("selected", new Binding("IsSelected"), null!);
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
        // The command is resolved on the nearest ancestor UserControl's DataContext, because the
        // button's own DataContext is the segment item.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectViewModeCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty binding passes the item itself as the command parameter, so the command learns
        // which segment was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    });

    // Fila de la lista de calendarios: cabecera de grupo y casilla con color, nombre y recuento.
    private static readonly FuncDataTemplate<object> CalendarRowTemplate = new((_, _) =>
    {
        var panel = new StackPanel();

        var header = new TextBlock();
        header.Classes.Add("label");
        header.Bind(TextBlock.TextProperty, new Binding("GroupTitle"));
        header.Margin = new Thickness(0, 8, 0, 2);
        header.TextTrimming = TextTrimming.CharacterEllipsis;
        // The header shows only on rows whose IsGroupStart is true, so a run of rows in one group
        // shows a single title.
        header.Bind(Visual.IsVisibleProperty, new Binding("IsGroupStart"));
        panel.Children.Add(header);

        var check = new CheckBox();
        // TwoWay so ticking the box writes back to the item's IsSelected, not just displays it.
        check.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        check.HorizontalAlignment = HorizontalAlignment.Stretch;
        check.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        check.Bind(ToolTip.TipProperty, new Binding("Name"));
        check.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));
        panel.Children.Add(check);

        // The dot and the count size to their content, and the name takes the remaining width so
        // long names trim with an ellipsis.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8
        };
        check.Content = grid;

        var dot = new Ellipse
        {
            Width = 10,
            Height = 10
        };
        dot.Bind(Shape.FillProperty, new Binding("ColorBrush"));
        dot.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(dot);

        var name = new TextBlock();
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.TextWrapping = TextWrapping.NoWrap;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(name);

        var count = new TextBlock();
        Grid.SetColumn(count, 2);
        count.Classes.Add("caption");
        count.Classes.Add("numeric");
        count.Bind(TextBlock.TextProperty, new Binding("EventCountText"));
        count.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(count);

        return panel;
    });

    // Panel de la cabecera de días de la semana.
    private static readonly FuncTemplate<Panel?> WeekdayPanelTemplate = new(() => new UniformGrid
    {
        Columns = 7
    });

    // Nombre de un día de la semana.
    private static readonly FuncDataTemplate<object> WeekdayTemplate = new((_, _) =>
    {
        var text = new TextBlock();
        text.Classes.Add("caption");
        text.Classes.Add("strong");
        // An empty binding shows the item itself as the text.
        text.Bind(TextBlock.TextProperty, new Binding());
        text.HorizontalAlignment = HorizontalAlignment.Center;
        return text;
    });

    // Rejilla del mes: siete columnas por seis semanas.
    private static readonly FuncTemplate<Panel?> MonthGridPanelTemplate = new(() => new UniformGrid
    {
        Columns = 7,
        Rows = 6
    });

    /// <summary>
    /// Focuses the close-details control only when the new context is a CalendarPageViewModel with
    /// HasInspector set; any other or null context is ignored.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is CalendarPageViewModel page && page.HasInspector)
            CloseDetails.Focus();
    }
}
