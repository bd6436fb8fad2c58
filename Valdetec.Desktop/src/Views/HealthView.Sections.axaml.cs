/*
 * Builds in code the templates for HealthView's section list: an accent focus ring, a wrapping
 * items panel, a vertical sections panel and one chip button per section item. The templates sit
 * in static fields, so every HealthView shares them, and each build creates new controls. Chips
 * show their item's Title, Summary and Status, and navigate through the enclosing UserControl's
 * view model.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using Valdetec.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Valdetec.Desktop.Views;

public sealed partial class HealthView : UserControl
{
    private static readonly FuncTemplate<Control> AccentFocusAdornerTemplate = new(CreateAccentFocusAdorner);

    private static readonly FuncTemplate<Panel?> WrapItemsPanelTemplate = new(() => new WrapPanel());

    /// <summary>
    /// Both arguments are ignored; the chip's bindings reach the section item through its
    /// DataContext.
    /// </summary>
    private static readonly FuncDataTemplate<object> SectionChipTemplate = new((_, _) => CreateSectionChip());

    private static readonly FuncTemplate<Panel?> SectionsPanelTemplate = new(CreateSectionsPanel);

    private static Control CreateAccentFocusAdorner()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(2),
        };
        // Resource observables keep the brush and radius in step with resource changes instead of
        // copying a value once.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("AccentBrush"));
        border.Bind(Border.CornerRadiusProperty, border.GetResourceObservable("RadiusSm"));
        // The margin is one pixel more than the 2px border, so the ring is drawn just outside the
        // focused control.
        border.Margin = new Thickness(-3);
        return border;
    }

    private static Panel? CreateSectionsPanel()
    {
        var panel = new StackPanel();
        // Template priority lets a local value on the panel still override the 26-pixel spacing.
        panel.SetValue(StackPanel.SpacingProperty, 26d, BindingPriority.Template);
        return panel;
    }

    private static Control CreateSectionChip()
    {
        var button = new Button();
        button.Classes.Add("quiet");
        button.Classes.Add("chip");
        button.Margin = new Thickness(0, 0, 6, 6);
        button.Padding = new Thickness(8, 4, 10, 4);
        // The chip's DataContext is the section item, so the command is looked up on the nearest
        // UserControl's DataContext instead.
        button.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.Navigation.GoToSectionCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        // A binding with no path passes the section item itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        // A title of Disk is announced as Go to Disk.
        button.Bind(AutomationProperties.NameProperty, new ReflectionBinding("Title") { StringFormat = "Go to {0}" });

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        button.Content = content;

        var tile = new Border();
        tile.Classes.Add("healthTile");
        tile.Classes.Add("small");
        // Reflection bindings resolve these paths by name at runtime, so renaming Status, Brush or
        // Symbol gives no compile error.
        tile.Bind(Border.BackgroundProperty, new ReflectionBinding("Status.Brush"));
        var icon = new SymbolIcon();
        tile.Child = icon;
        icon.Bind(SymbolIcon.SymbolProperty, new ReflectionBinding("Status.Symbol"));
        content.Children.Add(tile);

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
        content.Children.Add(title);

        var summary = new TextBlock();
        summary.Classes.Add("caption");
        summary.Classes.Add("numeric");
        summary.VerticalAlignment = VerticalAlignment.Center;
        summary.Bind(TextBlock.TextProperty, new ReflectionBinding("Summary"));
        content.Children.Add(summary);

        return button;
    }
}
