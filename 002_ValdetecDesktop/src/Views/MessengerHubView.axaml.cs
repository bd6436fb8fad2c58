using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

public sealed partial class MessengerHubView : UserControl
{
    public MessengerHubView()
    {
        // Loads the paired AXAML markup; named controls are null before this call.
        InitializeComponent();
    }
}
