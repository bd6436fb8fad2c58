using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

public sealed partial class PhotosView : UserControl
{
    private void OnAlbumChosen(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Leaves the click unhandled unless the ancestor button's Tag holds an album and the
        // source shares that button's top-left screen point.
        if (e.Source is not Avalonia.Visual visual ||
            visual.FindAncestorOfType<Button>() is not { Tag: PhotosCollectionItem item } button ||
            (DataContext as PhotosPageViewModel)?.OpenAlbumCommand is not { } command ||
            visual.PointToScreen(new Avalonia.Point(0, 0)) != button.PointToScreen(new Avalonia.Point(0, 0)))
            return;
        command.Execute(item);
        // Stops the click from bubbling to outer handlers.
        e.Handled = true;
    }
}
