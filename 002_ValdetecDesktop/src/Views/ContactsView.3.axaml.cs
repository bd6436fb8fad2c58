using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace Valdetec.Desktop.Views;
public sealed partial class ContactsView : UserControl
{
    /// <summary>
    /// Loads the paired AXAML; without it neither data template resource exists.
    /// </summary>
    public ContactsView() { InitializeComponent(); }
}
