/*
 * Avalonia user control code-behind that builds its layout from the matching markup file.
 */
using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

public sealed partial class BackupEncryptionDialogView : UserControl
{
    public BackupEncryptionDialogView()
    {
        // Loads the markup-defined controls; they do not exist until this runs.
        InitializeComponent();
    }
}
