using Avalonia;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

/// <summary>
/// The Space Explorer: see where the space goes, as a map, as rings and by kind,
/// with a contents list and a largest-files list.
/// </summary>
public sealed partial class SpaceExplorerView : UserControl
{
    public SpaceExplorerView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null until DataContext holds a SpaceExplorerViewModel, so every handler then returns without
    /// acting.
    /// </summary>
    private SpaceExplorerViewModel? Model => DataContext as SpaceExplorerViewModel;

    // Contents list: Enter or double-click opens; Backspace goes up.
    private void OnContentsDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (Model is { SelectedRow: { } row } m)
        {
            m.OpenCommand.Execute(row.Node);
            // Marking the event handled stops the double-tap bubbling to parent controls.
            e.Handled = true;
        }
    }

    private void OnContentsKeyDown(object? sender, KeyEventArgs e)
    {
        if (Model is not { } m) return;
        // Enter with no selected row falls through to the Backspace check and is left unhandled.
        if (e.Key == Key.Enter && m.SelectedRow is { } row)
        {
            m.OpenCommand.Execute(row.Node);
            e.Handled = true;
        }
        else if (e.Key == Key.Back && m.UpCommand.CanExecute(null))
        {
            // Mirror the Up button's CanExecute gate.
            m.UpCommand.Execute(null);
            e.Handled = true;
        }
    }

    // Largest-files list: double-click / Enter reveals the file.
    private void OnLargestDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (Model is { SelectedFileRow: { } row } m)
        {
            m.RevealFileCommand.Execute(row);
            e.Handled = true;
        }
    }

    private void OnLargestKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter is acted on; every other key stays unhandled and continues bubbling.
        if (e.Key != Key.Enter) return;
        if (Model is { SelectedFileRow: { } row } m)
        {
            m.RevealFileCommand.Execute(row);
            e.Handled = true;
        }
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Focus moves to the map only once a view model is bound.
        if (Model == null) return;
        SpaceMap?.Focus();
    }

    /// <summary>The folder menu takes the keyboard as it opens, so its items answer the arrow keys.</summary>
    private void OnMenuAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is MenuFlyoutPresenter menu)
        {
            Dispatcher.UIThread.Post(() => menu.Focus());
        }
    }
}
