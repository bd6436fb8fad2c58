using Valdetec.Desktop.ViewModels;

using Microsoft.Extensions.DependencyInjection;

using CommunityToolkit.Mvvm.Input;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace Valdetec.Desktop.Views;

public sealed partial class FilesView : UserControl
{
    public FilesView()
    {
        AvaloniaXamlLoader.Load(this);
        // Tunnel routing lets shortcuts see keys before the search box or file table consume them.
        AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys already handled earlier in the route are left alone.
        if (e.Handled)
            return;
        var shortcuts = (DataContext as FilesViewModel)?.Host.Shortcuts;
        if (shortcuts != null && shortcuts.Handle(e.Key, e.KeyModifiers))
            e.Handled = true;
    }
}
