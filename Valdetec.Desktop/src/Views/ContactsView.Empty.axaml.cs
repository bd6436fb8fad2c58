using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace Valdetec.Desktop.Views;
public sealed partial class ContactsView : UserControl
{
}
