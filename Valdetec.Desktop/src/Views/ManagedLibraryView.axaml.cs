/*
 * Keeps the view's two scope toggles in step with the view model's ShowTrash flag and passes the
 * snapshot list's selection to the view model. When the data context changes, the PropertyChanged
 * subscription moves from the old model to the new one and the toggles are repainted. Clicks set
 * ShowTrash and repaint at once, while changes made on the model side repaint through the handler.
 */
using System.ComponentModel;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

public sealed partial class ManagedLibraryView : UserControl
{
	private ManagedLibraryViewModel? _observed;

	public ManagedLibraryView()
	{
		InitializeComponent();
		// This must run after InitializeComponent, which is what creates the named elements.
		ScheduleList.ItemTemplate = ScheduleItemTemplate;
	}

	protected override void OnDataContextChanged(EventArgs e)
	{
		base.OnDataContextChanged(e);

		if (_observed is not null)
		{
			// Unsubscribing stops a replaced model from still updating this view.
			_observed.PropertyChanged -= OnModelPropertyChanged;
		}

		_observed = DataContext as ManagedLibraryViewModel;

		if (_observed is not null)
		{
			_observed.PropertyChanged += OnModelPropertyChanged;
			ShowScope(_observed.ShowTrash);
		}
	}

	private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(ManagedLibraryViewModel.ShowTrash)
			&& sender is ManagedLibraryViewModel model)
		{
			ShowScope(model.ShowTrash);
		}
	}

	private void OnShowBackups(object? sender, RoutedEventArgs e) => ChooseScope(false);

	private void OnShowTrash(object? sender, RoutedEventArgs e) => ChooseScope(true);

	private void ChooseScope(bool trash)
	{
		if (DataContext is ManagedLibraryViewModel model)
		{
			model.ShowTrash = trash;
		}

		// This repaints even without a model, so the toggles still follow the click.
		ShowScope(trash);
	}

	private void ShowScope(bool trash)
	{
		// Exactly one of the two toggles ends up checked.
		LibraryScope.IsChecked = !trash;
		TrashScope.IsChecked = trash;
	}

	private void OnSnapshotSelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		if (DataContext is not ManagedLibraryViewModel model || sender is not ListBox list)
		{
			return;
		}

		// Read from the ListBox, not from add/remove deltas: ctrl-A selects every visible row in one
		// shot, which deltas would under-report.
		model.SetSelection(list.SelectedItems?.OfType<ManagedSnapshotRowViewModel>() ?? []);
	}

	private void OnSnapshotListKeyDown(object? sender, KeyEventArgs e)
	{
		if (sender is not ListBox list)
		{
			return;
		}

		if (e.Key == Key.Escape)
		{
			list.SelectedItems?.Clear();
			e.Handled = true;
		}
		else if (e.Key == Key.A && e.KeyModifiers.HasFlag(KeyModifiers.Control))
		{
			list.SelectAll();
			e.Handled = true;
		}
	}
}
