using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

public sealed partial class MessengerHubView : UserControl
{
    /// <summary>
    /// Only loads the XAML markup; this view has no code-behind behaviour.
    /// </summary>
    public MessengerHubView()
    {
        InitializeComponent();
    }
}
