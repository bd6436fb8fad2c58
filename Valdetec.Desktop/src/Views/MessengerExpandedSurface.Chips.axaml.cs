/*
 * Builds chip visuals in code: a horizontal panel that holds chips, and a rounded, bordered chip.
 * The chip's label and tooltip bind to its own data, while its colours bind through FromSurface to
 * the enclosing control's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace Valdetec.Desktop.Views;

public sealed partial class MessengerExpandedSurface : UserControl
{
    private static StackPanel BuildChipsPanel()
    {
        var panel = new StackPanel();
        panel.BeginInit();
        // Template priority lets local values set later override these defaults.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        panel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
        panel.EndInit();
        return panel;
    }

    private static Border BuildChip()
    {
        var chip = new Border();
        chip.BeginInit();
        chip.Padding = new Thickness(7, 1, 7, 1);
        chip.CornerRadius = new CornerRadius(10, 10, 10, 10);
        chip.Bind(Border.BackgroundProperty, FromSurface("ChipBackground"));
        chip.Bind(Border.BorderBrushProperty, FromSurface("ChipBorderBrush"));
        chip.BorderThickness = new Thickness(2, 2, 2, 2);
        // Description and Label resolve against the chip's inherited DataContext, not the
        // surface's.
        chip.Bind(ToolTip.TipProperty, new Binding("Description"));

        var text = new TextBlock();
        text.BeginInit();
        chip.Child = text;
        text.FontSize = 12d;
        text.Bind(TextBlock.ForegroundProperty, FromSurface("ChipForeground"));
        text.Bind(TextBlock.TextProperty, new Binding("Label"));
        text.EndInit();

        chip.EndInit();
        return chip;
    }

    /// <summary>
    /// Finds the nearest UserControl ancestor and reads from its DataContext, so "ChipBackground"
    /// becomes the path "DataContext.ChipBackground".
    /// </summary>
    private static Binding FromSurface(string property) => new Binding("DataContext." + property)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
    };
}
