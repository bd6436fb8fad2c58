using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

public sealed partial class MessengerHubView : UserControl
{
}
