/*
 * Builds the statistics and person-history views, each shown or hidden by a binding to a boolean
 * property of its data context, and a stack panel with 8 units of spacing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Valdetec.Desktop.Views;

namespace Valdetec.Desktop;

public sealed partial class MainWindow : Window
{
    private static Control CreateStatisticsView()
    {
        var view = new StatisticsView();
        view.Bind(Visual.IsVisibleProperty, new Binding("IsStatisticsVisible"));
        return view;
    }

    private static Control CreatePersonHistoryView()
    {
        var view = new PersonHistoryView();
        view.Bind(Visual.IsVisibleProperty, new Binding("IsPersonHistoryVisible"));
        return view;
    }

    private static Control CreateSpacedPanel()
    {
        var panel = new StackPanel();
        // Template priority lets a local value set later override this spacing.
        panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
        return panel;
    }
}
