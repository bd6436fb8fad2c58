using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Valdetec.Desktop.Views;

public sealed partial class ContactsView : UserControl
{
}
