using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

/// <summary>
/// A searchable list of every person in the backup, swapped for a full conversation view
/// of whoever is picked.
/// </summary>
public sealed partial class PersonHistoryView : UserControl
{
    public PersonHistoryView()
    {
        // Loads the markup, whose compiled bindings expect a PersonHistoryPageViewModel
        // DataContext.
        InitializeComponent();
    }
}
