using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

/// <summary>The page shown while no backup is open; its DataContext is the shell's WelcomeViewModel.</summary>
public sealed partial class WelcomeView : UserControl
{
    public WelcomeView()
    {
        InitializeComponent();
    }
}
