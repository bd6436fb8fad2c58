using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

/// <summary>The Statistics page; its DataContext is the session's StatisticsPageViewModel.</summary>
public sealed partial class StatisticsView : UserControl
{
    public StatisticsView()
    {
        InitializeComponent();
    }
}
