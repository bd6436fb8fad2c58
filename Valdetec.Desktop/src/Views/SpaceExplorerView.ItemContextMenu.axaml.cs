/*
 * Handles activation of entries in a space explorer view. A double tap on the back entry navigates
 * up, and a double tap on a directory navigates into it, through commands on the view's view
 * model. The file also builds a context menu. Each menu item binds its command and its visibility
 * by property path to the data context it receives, so an entry shows only the actions that apply
 * to it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

public sealed partial class SpaceExplorerView : UserControl
{
    private const Symbol LookInsideSymbol = Symbol.ZoomIn;
    private const Symbol BackOutSymbol = Symbol.ArrowUp;
    private const Symbol ShowInFileSystemSymbol = Symbol.FolderOpen;
    private const Symbol SaveCopySymbol = Symbol.ArrowDownload;

    public SpaceExplorerView()
    {
        InitializeComponent();
    }

    private void OnExplorerDoubleTapped(object? sender, TappedEventArgs e)
    {
        // The tapped element's own DataContext identifies the row, and taps on anything not bound
        // to an item view model are ignored.
        if (e.Source is not Control source || source.DataContext is not SpaceExplorerItemViewModel item)
            return;
        if (DataContext is not SpaceExplorerViewModel viewModel)
            return;

        // The back entry is checked first, so it navigates up even if it also reports IsDirectory;
        // other non-directory entries do nothing.
        if (item.IsBackEntry)
            viewModel.NavigateUpCommand.Execute(null);
        else if (item.IsDirectory)
            viewModel.NavigateIntoCommand.Execute(item);
    }

    private static MenuFlyout BuildItemContextFlyout()
    {
        var flyout = new MenuFlyout();
        // Bindings use string paths, so renaming a view model property breaks the binding without
        // a compile error.
        flyout.Items.Add(CreateMenuItem("Look inside", "OpenCommand", "IsDirectory", LookInsideSymbol));
        flyout.Items.Add(CreateMenuItem("Back out", "NavigateUpCommand", "IsBackEntry", BackOutSymbol));
        flyout.Items.Add(CreateMenuItem("Show in File System", "ShowInFileSystemCommand", "CanShowInFileSystem", ShowInFileSystemSymbol));
        flyout.Items.Add(CreateMenuItem("Save a copy…", "SaveCopyCommand", "CanSaveCopy", SaveCopySymbol));
        return flyout;
    }

    private static MenuItem CreateMenuItem(string header, string commandPath, string visibilityPath, Symbol symbol)
    {
        var item = new MenuItem { Header = header };
        item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
        item.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        // Every icon uses the regular variant at size 14.
        item.Icon = new SymbolIcon
        {
            Symbol = symbol,
            IconVariant = IconVariant.Regular,
            FontSize = 14
        };
        return item;
    }

    private static StackPanel CreateHorizontalPanel()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 1
        };
    }
}
