using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Valdetec.Desktop.Views;

/// <summary>
/// The dialog that changes the backup password and then shows what became of the earlier
/// password and of the key file kept from the last backup.
/// </summary>
public sealed partial class BackupRekeyDialogView : UserControl
{
    public BackupRekeyDialogView() => this.InitializeComponent();

    /// <summary>
    /// Loads the paired markup into this control; its bindings compile against
    /// BackupRekeyDialogViewModel.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
