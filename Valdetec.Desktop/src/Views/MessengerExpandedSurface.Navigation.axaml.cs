/*
 * Listens on the default weak messenger for navigation requests, records on the view model whether
 * the control currently has a Window as its visual root, then queues the navigation itself on the
 * UI dispatcher. A nested helper builds chip toggle buttons and their panels; each chip binds to
 * its item for label and state, and to the enclosing UserControl's data context for its command.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Messaging;
using Valdetec.Desktop.Messages;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

public sealed partial class MessengerExpandedSurface : UserControl
{
    public MessengerExpandedSurface()
    {
        InitializeComponent();
        // The weak messenger keeps only a weak reference to this control, so registering does not
        // keep the control alive.
        WeakReferenceMessenger.Default.Register<NavigationRequestedMessage>(this, OnNavigationRequested);
    }

    private void OnNavigationRequested(object recipient, NavigationRequestedMessage message)
    {
        var nextSource = IsDescendantOfMessengerSurface() ? MessengerOpenCueSource.Expanded : MessengerOpenCueSource.Integrated;

        var vm = DataContext as MessengerPhoneViewModel;
        // With no MessengerPhoneViewModel as data context, the cue source is left unset and the
        // posted action does nothing.
        if (vm is not null)
        {
            vm.OpenCueSource = nextSource;
        }

        // Posting at render priority runs the navigation later on the UI thread, after the cue
        // source above is already assigned.
        Dispatcher.UIThread.Post(() => vm?.NavigateFromExpandedSurface(message.Target), DispatcherPriority.Render);
    }

    private bool IsDescendantOfMessengerSurface()
    {
        var parent = VisualRoot as Avalonia.Controls.Window;
        // A missing root, or a root that is not a Window, counts as not inside the surface.
        if (parent is null) return false;
        return parent.GetVisualDescendants().Any(v => v == this);
    }

    private static class ChipTemplates
    {
        // Chip for an item in the first chip list; the command comes from the surface's view model.
        public static Control BuildFilterChip() => BuildChip("Label", "IsSelected", "ToggleFilterCommand");

        public static Panel BuildFilterChipPanel() => new WrapPanel { Orientation = Orientation.Horizontal };

        // Chip for an item in the second chip list.
        public static Control BuildCategoryChip() => BuildChip("Label", "IsSelected", "ToggleCategoryCommand");

        public static Panel BuildListPanel() => new VirtualizingStackPanel();

        private static ToggleButton BuildChip(string contentPath, string checkedPath, string commandPath)
        {
            var chip = new ToggleButton();
            chip.Classes.Add("chip");
            chip.Bind(ContentControl.ContentProperty, new ReflectionBinding(contentPath));
            // One-way, so the chip's checked state never writes back to the item's IsSelected.
            chip.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding(checkedPath) { Mode = BindingMode.OneWay });
            // The command is looked up on the nearest ancestor UserControl's data context, not on
            // the item.
            chip.Bind(Button.CommandProperty, new ReflectionBinding($"DataContext.{commandPath}")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // An empty binding passes the chip's own data context, the item, as the command
            // parameter.
            chip.Bind(Button.CommandParameterProperty, new ReflectionBinding());
            return chip;
        }
    }
}
