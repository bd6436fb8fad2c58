/*
 * Builds the visual tree for one row of a library list: an accent-coloured icon tile, a details
 * column with name, version, source name and summary, and a right-hand column of status pills.
 * Every shown value comes from a relative binding, so it resolves against the data context the
 * returned Grid inherits, normally the item the row represents. Pill colouring works by switching
 * style classes on and off from boolean properties, so the actual colours come from whichever
 * styles match those class names. Each call builds a fresh tree.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views
{
    public sealed partial class ManagedLibraryView : UserControl
    {
        private partial class XamlClosure_18
        {
            /// <summary>
            /// Returns the root Grid typed as object. Each call creates new controls, so it can run
            /// once per row, and no binding resolves until the tree has a data context.
            /// </summary>
            public static object Build_1(IServiceProvider serviceProvider)
            {
                // The star middle column takes whatever width the Auto icon and badge columns
                // leave. That cap is what lets the text trimming below show ellipses instead of
                // pushing the badges off the row.
                var root = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(GridLength.Auto),
                    },
                    ColumnSpacing = 14,
                };

                // Icon tile
                var iconBox = new Border
                {
                    Width = 48,
                    Height = 48,
                    CornerRadius = new CornerRadius(12),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // The tile background and the glyph foreground both read from the same Accent
                // object, so one accent change restyles both.
                iconBox.Bind(Border.BackgroundProperty, new Binding("Accent.Background"));

                // The glyph is fixed for every row. Only its colours vary per item.
                var icon = new SymbolIcon
                {
                    Symbol = Symbol.BorderNone,
                    IconVariant = IconVariant.Filled,
                    FontSize = 24,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                icon.Bind(TemplatedControl.ForegroundProperty, new Binding("Accent.Foreground"));
                iconBox.Child = icon;
                // No column is set, so the tile stays in the default column 0.
                root.Children.Add(iconBox);

                // Name, version, source and summary
                var details = new StackPanel
                {
                    Spacing = 3,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(details, 1);
                root.Children.Add(details);

                // Trimming here only takes effect because the star column limits this StackPanel's
                // width.
                var nameText = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                nameText.Classes.Add("h2");
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                details.Children.Add(nameText);

                // Version and separator are Auto and never trim. The source name gets the
                // remaining width, so a long source name is cut before the version is.
                var metaGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    },
                    ColumnSpacing = 8,
                };
                details.Children.Add(metaGrid);

                var versionText = new TextBlock();
                versionText.Classes.Add("muted");
                versionText.Classes.Add("numeric");
                versionText.Bind(TextBlock.TextProperty, new Binding("Version"));
                metaGrid.Children.Add(versionText);

                // A literal middle-dot separator. It is muted like its neighbours but not numeric.
                var separatorText = new TextBlock
                {
                    Text = "·",
                };
                separatorText.Classes.Add("muted");
                Grid.SetColumn(separatorText, 1);
                metaGrid.Children.Add(separatorText);

                var sourceNameText = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                sourceNameText.Classes.Add("muted");
                sourceNameText.Classes.Add("numeric");
                sourceNameText.Bind(TextBlock.TextProperty, new Binding("SourceName"));
                Grid.SetColumn(sourceNameText, 2);
                metaGrid.Children.Add(sourceNameText);

                var summaryText = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                summaryText.Classes.Add("caption");
                summaryText.Bind(TextBlock.TextProperty, new Binding("Summary"));
                details.Children.Add(summaryText);

                // Status badges
                var badges = new StackPanel
                {
                    Spacing = 5,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Pills stack vertically in the Auto third column, and each pill is right-aligned
                // so pills of different widths line up on the right edge.
                Grid.SetColumn(badges, 2);
                root.Children.Add(badges);

                var updatePill = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                updatePill.Classes.Add("pill");
                // BindClass adds the class while the bound value is true and removes it otherwise.
                // These four bindings are independent, so if several flags are true at once the
                // pill carries several classes, and the styles decide which one wins.
                updatePill.BindClass("neutral", new Binding("HasNoUpdate"), null);
                updatePill.BindClass("success", new Binding("HasUpdate"), null);
                updatePill.BindClass("warning", new Binding("IsOutdated"), null);
                updatePill.BindClass("danger", new Binding("HasUnknownSource"), null);
                // The short status label sits inside the pill, and the longer UpdateSummary text
                // appears only on hover.
                updatePill.Bind(ToolTip.TipProperty, new Binding("UpdateSummary"));
                badges.Children.Add(updatePill);

                var updateContent = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                };
                updatePill.Child = updateContent;

                var statusIcon = new SymbolIcon
                {
                    IconVariant = IconVariant.Regular,
                    FontSize = 13,
                };
                statusIcon.Classes.Add("glyph");
                // Unlike the source icon, whose Document symbol is fixed, this symbol comes from
                // the item, so the icon can change with the status.
                statusIcon.Bind(SymbolIcon.SymbolProperty, new Binding("StatusSymbol"));
                updateContent.Children.Add(statusIcon);

                var statusText = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                };
                statusText.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
                updateContent.Children.Add(statusText);

                var sourcePill = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                sourcePill.Classes.Add("pill");
                sourcePill.BindClass("success", new Binding("IsDockerManaged"), null);
                sourcePill.BindClass("danger", new Binding("IsUnmanaged"), null);
                // The source pill can be hidden entirely through ShowSource. The update pill above
                // has no visibility binding and always stays in the layout.
                sourcePill.Bind(Visual.IsVisibleProperty, new Binding("ShowSource"));
                badges.Children.Add(sourcePill);

                var sourceContent = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                };
                sourcePill.Child = sourceContent;

                var sourceIcon = new SymbolIcon
                {
                    Symbol = Symbol.Document,
                    IconVariant = IconVariant.Regular,
                    FontSize = 13,
                };
                sourceIcon.Classes.Add("glyph");
                sourceContent.Children.Add(sourceIcon);

                var sourceText = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                };
                sourceText.Bind(TextBlock.TextProperty, new Binding("SourceLabel"));
                sourceContent.Children.Add(sourceText);

                // The caller receives only the root. All child controls are reachable through it
                // and through no other reference.
                return root;
            }
        }
    }
}
