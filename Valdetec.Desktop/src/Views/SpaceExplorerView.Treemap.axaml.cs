/*
 * Routes treemap and breadcrumb clicks in the space explorer view to the view model's zoom
 * methods. A left-button release on the treemap background zooms out one level. A breadcrumb click
 * zooms to the path stored in that button's Tag.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Valdetec.Desktop.ViewModels;
using Valdetec.Devices;

namespace Valdetec.Desktop.Views;

public sealed partial class SpaceExplorerView : UserControl
{
    public SpaceExplorerView()
    {
        InitializeComponent();
    }

    private void OnTreemapPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // The release is ignored when the pointer is over any tile button in the panel, so only
        // background clicks zoom out.
        if (DataContext is not SpaceExplorerViewModel vm ||
            sender is not Border canvas ||
            canvas.Child is not Panel panel ||
            e.GetCurrentPoint(panel).Properties.PointerUpdateKind !=
                PointerUpdateKind.LeftButtonReleased ||
            panel.Children.OfType<Button>().Any(b => b.IsPointerOver))
            return;

        vm.ZoomOut();
        // Marking the event handled keeps the release from bubbling to parent handlers.
        e.Handled = true;
    }

    private void OnBreadcrumbClicked(object? sender, RoutedEventArgs e)
    {
        // Breadcrumb buttons whose Tag is not a DiskPath do nothing.
        if (DataContext is not SpaceExplorerViewModel vm ||
            sender is not Button { Tag: DiskPath path })
            return;

        vm.ZoomTo(path);
    }
}
