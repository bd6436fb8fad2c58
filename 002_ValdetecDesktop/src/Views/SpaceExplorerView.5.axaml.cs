using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

public sealed partial class SpaceExplorerView : UserControl
{
    public SpaceExplorerView()
    {
        // Builds the controls from SpaceView.axaml, which names this class in x:Class.
        InitializeComponent();
    }
}
