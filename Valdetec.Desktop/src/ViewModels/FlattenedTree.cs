using Avalonia.Collections;
using Valdetec.Core.Catalog;
using Valdetec.Desktop.Services;
using FluentIcons.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One row in the lazy folder tree: a backup entry at a depth, flattened into a list so the tree
/// is an ordinary, recyclable list rather than a nested template. A folder's children are fetched
/// from the catalog only when the folder is first expanded.
/// </summary>
public sealed partial class TreeRowViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public TreeRowViewModel(BackupEntry entry, int depth)
    {
        Entry = entry;
        Depth = depth;
        Children = [];
    }

    public BackupEntry Entry { get; private set; }
    public long Id => Entry.Id;
    public int Depth { get; }
    public string Name => Entry.Name;

    // Avalonia's indent is an offset in device-independent pixels.
    public double Indent => 4 + (Depth * 14);

    /// <summary>Only a folder with children can expand; files and empty folders show no toggle.</summary>
    public bool CanExpand => Entry.IsContainer && Entry.ChildCount > 0;

    // The icon is computed from stored state rather than being its own observable field, so a
    // changed glyph is always paired with an explicit change notification from the expanded flag.
    public Symbol IconSymbol => Entry.Kind is NodeKind.Directory or NodeKind.SynthesizedDirectory && IsExpanded ? Symbol.FolderOpen : Icons.ForKind(Entry.Kind);

    /// <summary>
    /// Recomputed only when IsExpanded raises its change notification.
    /// </summary>
    public Symbol ExpanderSymbol => IsExpanded ? Symbol.ChevronDown : Symbol.ChevronRight;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IconSymbol), nameof(ExpanderSymbol), nameof(AutomationName))]
    public partial bool IsExpanded { get; set; }

    /// <summary>True while this folder's children are being fetched, so the row can show progress.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    public partial bool IsLoading { get; set; }

    internal List<TreeRowViewModel> Children { get; }

    /// <summary>Whether <see cref="Children"/> has been fetched yet, so a re-expand does not re-query.</summary>
    internal bool ChildrenLoaded { get; set; }
    public string AutomationName => $"{Name}, {(CanExpand ? IsExpanded ? "expanded" : "collapsed" : "folder")}";

    /// <summary>Refreshes the row's display from a newly fetched entry, keeping its position and state.</summary>
    internal void Update(BackupEntry entry)
    {
        Entry = entry;
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(CanExpand));
        OnPropertyChanged(nameof(ExpanderSymbol));
    }

    public override string ToString() => Name;
}

/// <summary>
/// A lazily loaded tree of the backup, flattened into <see cref="Rows"/> so the tree pane is just
/// a bound list with a recycling virtualized panel. The catalog can be very large, so children
/// are fetched a folder at a time, through the catalog worker.
/// </summary>
public sealed class FlattenedTree
{
    private readonly Valdetec.Core.Catalog.IBackupCatalog _catalog;

    public FlattenedTree(Valdetec.Core.Catalog.IBackupCatalog catalog)
    {
        _catalog = catalog;
        Rows = [];
    }

    public AvaloniaList<TreeRowViewModel> Rows { get; }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        Rows.Clear();
        var root = new TreeRowViewModel(_catalog.Root, 0);
        Rows.Add(root);
        // The root is expanded immediately so the top-level entries appear without a click.
        await ExpandAsync(root, cancellationToken).ConfigureAwait(true);
    }

    public async Task ToggleAsync(TreeRowViewModel row, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Files and empty folders make a toggle a no-op.
        if (!row.CanExpand)
        {
            return;
        }

        if (row.IsExpanded)
        {
            Collapse(row);
        }
        else
        {
            await ExpandAsync(row, cancellationToken).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Expands every folder on the path from the root down to this entry's ancestors, and returns
    /// the entry's own row, or the deepest row reached, or <c>null</c> when the path isn't loaded.
    /// </summary>
    public async Task<TreeRowViewModel?> RevealAsync(BackupEntry entry, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);

        IReadOnlyList<BackupEntry> ancestors = await CatalogTask.Run(token => _catalog.GetAncestorsAsync(entry.Id, token), cancellationToken).ConfigureAwait(true);

        // This is null before InitializeAsync has added the root row, and the walk then returns
        // null.
        TreeRowViewModel? current = Rows.FirstOrDefault(r => r.Id == _catalog.Root.Id);

        // The first ancestor is the root itself, which is the already-present root row; every one
        // after it is expanded in turn. The walk stops the moment a row isn't loaded.
        foreach (BackupEntry ancestor in ancestors.Skip(1))
        {
            if (current is null)
            {
                return null;
            }

            // Already-expanded rows are skipped because ExpandAsync would insert their descendants
            // into Rows a second time.
            if (!current.IsExpanded)
            {
                await ExpandAsync(current, cancellationToken).ConfigureAwait(true);
            }

            // Matched in Children rather than Rows, so the walk also follows rows that are loaded
            // but not displayed.
            current = current.Children.FirstOrDefault(c => c.Id == ancestor.Id);
        }

        // For a container entry whose row isn't among the reached row's children yet, expand the
        // reached row as well, unless it is already expanded.
        if (current is not null && entry.IsContainer && !current.IsExpanded && !current.Children.Any(c => c.Id == entry.Id))
        {
            await ExpandAsync(current, cancellationToken).ConfigureAwait(true);
        }

        // The target's row is matched by id rather than by position, since an expanded sibling's
        // subtree shifts display positions.
        TreeRowViewModel? deepest = current;
        TreeRowViewModel? own = deepest?.Children.FirstOrDefault(c => c.Id == entry.Id);

        return own ?? deepest;
    }

    private async Task ExpandAsync(TreeRowViewModel row, CancellationToken cancellationToken)
    {
        if (!row.ChildrenLoaded)
        {
            row.IsLoading = true;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, because Rows and the row
                // properties are bound to the view.
                ChildrenPage page = await CatalogTask
                    .Run(
                        token => _catalog.ListChildrenAsync(
                            row.Id,
                            new ListOptions(SortKey.Name, Descending: false, DirectoriesFirst: true, 0, MaxChildrenPerFolder, true),
                            token),
                        cancellationToken)
                    .ConfigureAwait(true);
                row.Children.Clear();
                foreach (BackupEntry child in page.Entries)
                {
                    row.Children.Add(new TreeRowViewModel(child, row.Depth + 1));
                }

                // Set only after a complete fetch, so a failed or cancelled load leaves the row
                // unloaded and the next expand queries again.
                row.ChildrenLoaded = true;
            }
            finally
            {
                row.IsLoading = false;
            }
        }

        // A row that isn't displayed, for example under a collapsed ancestor, keeps its loaded
        // children but stays collapsed, and nothing is inserted.
        int index = Rows.IndexOf(row);
        if (index < 0)
        {
            return;
        }

        // The flag is set before Flatten, and Flatten descends only into expanded children, so a
        // re-expand restores previously opened subfolders along with their own rows.
        row.IsExpanded = true;
        var flat = new List<TreeRowViewModel>();
        Flatten(row, flat);
        if (flat.Count > 0)
        {
            Rows.InsertRange(index + 1, flat);
        }
    }

    private void Collapse(TreeRowViewModel row)
    {
        int index = Rows.IndexOf(row);
        if (index < 0)
        {
            // An undisplayed row has no rows in Rows to remove, so only the flag is cleared.
            row.IsExpanded = false;
            return;
        }

        // Removing the row's flattened descendants keeps them loaded for a quick re-expand.
        var flat = new List<TreeRowViewModel>();
        Flatten(row, flat);
        row.IsExpanded = false;
        if (flat.Count > 0)
        {
            // This relies on the row's visible descendants being the contiguous run straight after
            // it, in the same order Flatten produces.
            Rows.RemoveRange(index + 1, flat.Count);
        }
    }

    // Only the first page of a huge folder is shown in the tree.
    private const int MaxChildrenPerFolder = 10000;

    private static void Flatten(TreeRowViewModel row, List<TreeRowViewModel> into)
    {
        foreach (TreeRowViewModel child in row.Children)
        {
            into.Add(child);
            if (child.IsExpanded)
            {
                Flatten(child, into);
            }
        }
    }
}
