namespace Valdetec.Desktop.Views;

using Avalonia.Controls;

/// <summary>
/// The backup destination picker: the chosen folder plus a live pre-flight checklist.
/// </summary>
public sealed partial class BackupDestinationDialogView : UserControl
{
	public BackupDestinationDialogView()
	{
		// Loads the paired XAML layout; without it the dialog stays empty.
		this.InitializeComponent();
	}
}
