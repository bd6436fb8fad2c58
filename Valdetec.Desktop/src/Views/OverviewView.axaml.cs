using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

/// <summary>The open backup's first page; its DataContext is the session's OverviewViewModel.</summary>
public sealed partial class OverviewView : UserControl
{
    public OverviewView()
    {
        InitializeComponent();
    }
}
