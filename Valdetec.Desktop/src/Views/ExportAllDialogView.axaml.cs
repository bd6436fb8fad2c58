using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

/// <summary>
/// The "export everything from the connected phone" form: one checkbox per section, a
/// destination folder, and the Export button.
/// </summary>
public sealed partial class ExportAllDialogView : UserControl
{
    /// <summary>
    /// Loads the markup; without this call the view shows nothing.
    /// </summary>
    public ExportAllDialogView() => InitializeComponent();
}
