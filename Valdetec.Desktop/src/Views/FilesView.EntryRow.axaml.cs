/*
 * Builds, in code rather than XAML, the controls for a file entry row and for a lock badge,
 * wrapped as data templates that create new controls for each item. Both templates ignore the item
 * argument and bind by name to the inherited DataContext, so items must expose IconSymbol, Name
 * and IsEncrypted.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views
{

    public sealed partial class FilesView : UserControl
        {
        // Flat row: file type icon and name
        internal static readonly FuncDataTemplate<object> EntryRowTemplate =
            new FuncDataTemplate<object>((_, _) => BuildEntryRow());

        // Lock badge shown for entries stored encrypted
        internal static readonly FuncDataTemplate<object> EncryptedBadgeTemplate =
            new FuncDataTemplate<object>((_, _) => BuildEncryptedBadge());

        private static Control BuildEntryRow()
        {
            // The Auto column sizes to the icon and the star column takes the rest of the width,
            // so long names trim instead of widening the row.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 7
            };

            var icon = new SymbolIcon
            {
                IconVariant = IconVariant.Regular,
                FontSize = 15,
                VerticalAlignment = VerticalAlignment.Center
            };
            icon.Bind(SymbolIcon.SymbolProperty, new Binding("IconSymbol"));
            // A resource observable follows later changes to the TextSecondary resource, such as a
            // theme switch, instead of reading it once.
            icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("TextSecondary"));
            grid.Children.Add(icon);

            var name = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(name, 1);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            // The tooltip shows the full name because the visible text may be cut off with an
            // ellipsis.
            name.Bind(ToolTip.TipProperty, new Binding("Name"));
            grid.Children.Add(name);

            return grid;
        }

        private static Control BuildEncryptedBadge()
        {
            var badge = new SymbolIcon
            {
                Symbol = Symbol.LockClosed,
                IconVariant = IconVariant.Regular,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            // When IsEncrypted is false the badge stays in the tree but is invisible and takes no
            // layout space.
            badge.Bind(Visual.IsVisibleProperty, new Binding("IsEncrypted"));
            ToolTip.SetTip(badge, "Encrypted in the backup");
            badge.Bind(TemplatedControl.ForegroundProperty, badge.GetResourceObservable("TextSecondary"));
            return badge;
        }
    }
}
