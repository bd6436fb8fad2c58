/*
 * Builds the messenger hub's toolbar in code: a theme picker and an Export button whose flyout
 * menu lists the export commands, a date-filter toggle and a PDF paper choice. Build_4 makes a
 * name scope, creates and registers the named controls in it, then returns the horizontal
 * StackPanel as the root. Plain bindings resolve against the DataContext the toolbar inherits.
 * HubBinding instead reads the DataContext of the element named MessengerHubRoot, found through
 * that same scope, so hub-wide state and commands work from inside the flyout. CommandItem and
 * PaperItem build the repeated menu entries.
 */
namespace Valdetec.Desktop.Views;

using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

public sealed partial class MessengerHubView : UserControl
{
    private partial class XamlClosure_21
    {
        public static object Build_4(IServiceProvider serviceProvider)
        {
            // When the host supplies a scope, a ChildNameScope is used so ElementName lookups can
            // also reach names registered in the enclosing scope; without one, a fresh standalone
            // scope is created.
            var parentScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;
            INameScope nameScope = parentScope is null ? new NameScope() : new ChildNameScope(parentScope);

            var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // Attaching the scope to the returned root makes the names registered below findable
            // from this toolbar.
            NameScope.SetNameScope(toolbar, nameScope);

            // Each theme entry is drawn by Build_5, which receives the same service provider.
            var themeSelector = new ComboBox
            {
                Name = "ThemeSelector",
                Width = 132,
                VerticalAlignment = VerticalAlignment.Center,
                ItemTemplate = new FuncDataTemplate<MessengerThemeChoice>((_, _) => (Control)Build_5(serviceProvider)),
            };
            nameScope.Register("ThemeSelector", themeSelector);
            themeSelector.Bind(ToolTip.TipProperty, new Binding("ThemeSelectorToolTip"));
            AutomationProperties.SetName(themeSelector, "Messenger look");
            themeSelector.Bind(ComboBox.ItemsSourceProperty, new Binding("ThemeChoices"));
            // Two-way, so picking an entry writes back to SelectedThemeChoice.
            themeSelector.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedThemeChoice") { Mode = BindingMode.TwoWay });
            toolbar.Children.Add(themeSelector);

            // StaysOpenOnClick keeps the flyout open while the checkbox is toggled.
            var exportDates = new MenuItem
            {
                Name = "MessengerExportDates",
                ToggleType = MenuItemToggleType.CheckBox,
                StaysOpenOnClick = true,
            };
            nameScope.Register("MessengerExportDates", exportDates);
            exportDates.Bind(MenuItem.HeaderProperty, HubBinding(nameScope, "ExportDatesHeader"));
            // Two-way, so ticking or unticking writes ExportUsesDateFilter on the hub's view
            // model.
            exportDates.Bind(MenuItem.IsCheckedProperty, HubBinding(nameScope, "ExportUsesDateFilter", BindingMode.TwoWay));
            exportDates.Bind(MenuItem.IsVisibleProperty, HubBinding(nameScope, "HasDateFilter"));
            ToolTip.SetTip(exportDates, "Conversation and archive exports keep only the messages from the dates chosen under Filters. Untick it to save every date. Search results always follow the search's own dates.");

            // Shown in place of the date toggle; it runs the hub's ShowFiltersCommand.
            var allDates = CommandItem("All dates. To save fewer, choose dates under Filters.", HubBinding(nameScope, "ShowFiltersCommand"));
            var allDatesVisible = HubBinding(nameScope, "HasDateFilter");
            // Negating HasDateFilter makes this entry and the date toggle mutually exclusive: with
            // a date filter only the toggle shows, without one only this entry does.
            allDatesVisible.Converter = BoolConverters.Not;
            allDates.Bind(MenuItem.IsVisibleProperty, allDatesVisible);

            var pdfPaper = new MenuItem { Name = "MessengerPdfPaper" };
            nameScope.Register("MessengerPdfPaper", pdfPaper);
            // The header follows PdfPaper.Label, so it can show the current paper choice.
            pdfPaper.Bind(MenuItem.HeaderProperty, HubBinding(nameScope, "PdfPaper.Label"));
            pdfPaper.Items.Add(PaperItem(nameScope, "A4", "PdfPaper.IsA4"));
            pdfPaper.Items.Add(PaperItem(nameScope, "Letter", "PdfPaper.IsLetter"));

            var exportMenu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
            exportMenu.Items.Add(exportDates);
            exportMenu.Items.Add(allDates);
            exportMenu.Items.Add(new Separator());
            // These conversation commands use plain bindings and so come from the toolbar's own
            // DataContext, not from MessengerHubRoot's.
            exportMenu.Items.Add(CommandItem("Select all in current filter", new Binding("SelectAllInFilterCommand")));
            exportMenu.Items.Add(new Separator());
            exportMenu.Items.Add(CommandItem("Conversation — Portable folder", new Binding("ExportConversationFolderCommand")));
            exportMenu.Items.Add(CommandItem("Conversation — ZIP", new Binding("ExportConversationZipCommand")));
            exportMenu.Items.Add(CommandItem("Conversation — Single HTML", new Binding("ExportConversationHtmlCommand")));
            exportMenu.Items.Add(CommandItem("Conversation — PDF", new Binding("ExportConversationPdfCommand")));
            exportMenu.Items.Add(CommandItem("Conversation — Spreadsheet (.csv)", new Binding("ExportConversationCsvCommand")));
            exportMenu.Items.Add(new Separator());
            // App-wide and search exports go through HubBinding and reach the hub's DataContext.
            exportMenu.Items.Add(CommandItem("Current app — Portable archive", HubBinding(nameScope, "ExportCurrentAppArchiveCommand")));
            exportMenu.Items.Add(CommandItem("Current app — PDF archive", HubBinding(nameScope, "ExportCurrentAppPdfArchiveCommand")));
            exportMenu.Items.Add(CommandItem("All messengers — Portable archive", HubBinding(nameScope, "ExportAllArchiveCommand")));
            exportMenu.Items.Add(CommandItem("All messengers — PDF archive", HubBinding(nameScope, "ExportAllPdfArchiveCommand")));
            exportMenu.Items.Add(new Separator());
            exportMenu.Items.Add(CommandItem("Search results — Portable archive", HubBinding(nameScope, "ExportSearchResultsArchiveCommand")));
            exportMenu.Items.Add(CommandItem("Search results — PDF archive", HubBinding(nameScope, "ExportSearchResultsPdfArchiveCommand")));
            exportMenu.Items.Add(new Separator());
            exportMenu.Items.Add(pdfPaper);

            var exportButton = new Button
            {
                Name = "MessengerExportButton",
                VerticalAlignment = VerticalAlignment.Center,
                Flyout = exportMenu,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        new SymbolIcon { Symbol = Symbol.ArrowExportLtr, IconVariant = IconVariant.Regular, FontSize = 15 },
                        new TextBlock { Text = "Export" },
                    },
                },
            };
            nameScope.Register("MessengerExportButton", exportButton);
            // The accent class lets styles target this button.
            exportButton.Classes.Add("accent");
            toolbar.Children.Add(exportButton);

            return toolbar;
        }

        /// <summary>
        /// Builds a binding to DataContext.&lt;property&gt; on the element named MessengerHubRoot.
        /// The scope is passed in explicitly because the menu items live in a flyout, so the lookup
        /// cannot start from the item's own place in the tree. The scope is held through a
        /// WeakReference, so the binding does not keep it alive. Default mode leaves the direction
        /// to the target property.
        /// </summary>
        private static Binding HubBinding(INameScope nameScope, string property, BindingMode mode = BindingMode.Default)
        {
            return new Binding($"DataContext.{property}")
            {
                ElementName = "MessengerHubRoot",
                NameScope = new WeakReference<INameScope?>(nameScope),
                Mode = mode,
            };
        }

        /// <summary>
        /// Creates a menu item with a fixed header and binds its Command. Whether the command comes
        /// from the local or the hub context depends on the binding the caller passes in.
        /// </summary>
        private static MenuItem CommandItem(string header, Binding command)
        {
            var item = new MenuItem { Header = header };
            item.Bind(MenuItem.CommandProperty, command);
            return item;
        }

        /// <summary>
        /// Creates a radio menu item in the shared MessengerPdfPaper group. Its checked state is
        /// bound two-way to a boolean path on the hub's view model, for example PdfPaper.IsA4, so
        /// choosing A4 writes true to that property.
        /// </summary>
        private static MenuItem PaperItem(INameScope nameScope, string header, string isCheckedPath)
        {
            var item = new MenuItem
            {
                Header = header,
                ToggleType = MenuItemToggleType.Radio,
                GroupName = "MessengerPdfPaper",
            };
            item.Bind(MenuItem.IsCheckedProperty, HubBinding(nameScope, isCheckedPath, BindingMode.TwoWay));
            return item;
        }
    }
}
