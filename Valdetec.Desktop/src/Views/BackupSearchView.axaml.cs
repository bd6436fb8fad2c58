using Avalonia.Controls;
using Avalonia.Input;

namespace Valdetec.Desktop.Views;

public sealed partial class BackupSearchView : UserControl
{
	public BackupSearchView()
	{
		InitializeComponent();
	}

	// Put the caret in the box, so typing reaches it at once.
	public void FocusSearch()
	{
		if (BackupSearchBox.Focus(NavigationMethod.Tab))
		{
			// Select the old query so the first keystroke replaces it.
			BackupSearchBox.SelectAll();
		}
	}
}
