using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Valdetec.Desktop.Views;

public sealed partial class ContactsView : UserControl
{
    public ContactsView()
    {
        // Loads the markup layout; named controls exist only after this call.
        InitializeComponent();
    }
}
