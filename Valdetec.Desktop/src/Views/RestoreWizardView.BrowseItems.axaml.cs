/*
 * Loads the view's markup and turns a double-tap raised under it into the view model's
 * folder-toggle command for the tapped browse item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Valdetec.Desktop.Models;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

public sealed partial class RestoreWizardView : UserControl
{
    public RestoreWizardView()
    {
        InitializeComponent();
        // One handler on the view serves items raised beneath it, rather than one per item.
        AddHandler(RestoreBrowseItem.ItemDoubleTappedEvent, OnBrowseItemDoubleTapped);
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private void OnBrowseItemDoubleTapped(object? sender, RoutedEventArgs e)
    {
        // Taps whose source isn't a content control holding a browse item, or that arrive without
        // the wizard view model, are ignored.
        if (e.Source is ContentControl { Content: RestoreBrowseItem item }
            && DataContext is RestoreWizardViewModel vm)
            vm.ToggleFolderCommand.Execute(item);
    }
}
