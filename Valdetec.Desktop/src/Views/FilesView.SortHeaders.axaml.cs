/*
 * Builds in code the controls for sortable column headers: a data template that turns each
 * SortHeaderViewModel into a flat button, a horizontal panel template for header content, and a
 * test for the "Path" column. The button's command, accessible name, caption, arrow symbol and
 * arrow visibility all bind by name to the view model. The template therefore relies on that view
 * model being the button's data context. These static members are shared by every FilesView
 * instance.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

public sealed partial class FilesView : UserControl
{
    /// <summary>
    /// The match is ordinal and case-sensitive, and a header that is not a string never matches.
    /// </summary>
    private static readonly Func<TableViewColumn, bool> IsPath =
        column => column.Header is string header
                  && string.Equals(header, "Path", StringComparison.Ordinal);

    private static readonly IDataTemplate SortHeaderTemplate =
        new FuncDataTemplate<SortHeaderViewModel>((_, _) => CreateSortHeaderButton());

    /// <summary>
    /// Each call creates a new StackPanel, so no two headers share a panel.
    /// </summary>
    private static readonly ITemplate<Panel?> HeaderPanelTemplate =
        new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 1
        });

    private static Control CreateSortHeaderButton()
    {
        // The negative margins (-9 top, -12 bottom) pull the button over the space around it. The
        // padding (10, 11) pushes the content back in, giving a net shift of 1 down at the top and
        // 1 outward at the bottom.
        var button = new Button
        {
            Margin = new Thickness(0, -9, 0, -12),
            Padding = new Thickness(0, 10, 0, 11),
            CornerRadius = new CornerRadius(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // Styles can target these buttons through this class.
        button.Classes.Add("columnHeader");

        // The header's alignment is taken from the nearest TableViewColumnHeader ancestor. This
        // only resolves once the button sits inside one.
        button.Bind(ContentControl.HorizontalContentAlignmentProperty,
            new Binding(nameof(ContentControl.HorizontalContentAlignment))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(TableViewColumnHeader)
                }
            });
        button.Bind(Button.CommandProperty, new Binding(nameof(SortHeaderViewModel.SortCommand)));
        button.Bind(AutomationProperties.NameProperty, new Binding(nameof(SortHeaderViewModel.AutomationName)));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding(nameof(SortHeaderViewModel.Text)));
        content.Children.Add(title);

        var icon = new SymbolIcon
        {
            IconVariant = IconVariant.Regular,
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(SymbolIcon.SymbolProperty, new Binding(nameof(SortHeaderViewModel.DirectionSymbol)));
        // The arrow is shown only for the active sort column.
        icon.Bind(Visual.IsVisibleProperty, new Binding(nameof(SortHeaderViewModel.IsActive)));
        content.Children.Add(icon);

        button.Content = content;
        return button;
    }
}
