using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Catalog;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>One place in a backup tree, by how much room it takes up.</summary>
public sealed class SpaceNode
{
    /// <summary>
    /// Empty until SetChildren runs, so HasUnlisted is false before loading.
    /// </summary>
    private List<SpaceNode> _children = [];

    /// <summary>The children of this node have been set.</summary>
    public bool IsLoaded { get; private set; }

    internal SpaceNode(
        BackupEntry? entry, string name, long bytes, long files, SpaceNode? parent,
        string? secondary = null, FileKind? kind = null, int remainderCount = 0)
    {
        Entry = entry;
        Name = name;
        // Negative sizes and counts become zero, so shares, bars and the hidden-bytes sum never go
        // below zero.
        Bytes = System.Math.Max(0, bytes);
        Files = System.Math.Max(0, files);
        Parent = parent;
        Secondary = secondary;
        Kind = kind;
        RemainderCount = remainderCount;
    }

    /// <summary>A file or folder in the backup, or null when this isn't one.</summary>
    public BackupEntry? Entry { get; }

    /// <summary>What it's called, on its own line.</summary>
    public string Name { get; }

    /// <summary>A second line of text under the name, when the row has one.</summary>
    public string? Secondary { get; }

    /// <summary>What it takes: on a file its size, on a folder everything inside it.</summary>
    public long Bytes { get; }

    /// <summary>Files inside this, for the count under its size.</summary>
    public long Files { get; }

    public SpaceNode? Parent { get; }

    /// <summary>Set on an extension row: the class of file behind it. Null everywhere else.</summary>
    public FileKind? Kind { get; }

    /// <summary>
    /// How many siblings this row speaks for: the rest of the ones too small to draw one by one,
    /// gathered into it. Zero on an ordinary row.
    /// </summary>
    public int RemainderCount { get; }

    /// <summary>Not really an item at all, but what adding up the small ones amounts to.</summary>
    public bool IsRemainder => Entry is null && Kind is null && RemainderCount > 0;

    /// <summary>On a folder. A file has nothing inside it to look into.</summary>
    public bool CanOpen => Entry?.IsContainer == true;

    /// <summary>There are more children than were listed: the last row gathers up the rest.</summary>
    internal bool HasUnlisted => _children.Count > 0 && _children[^1].IsRemainder;

    /// <summary>How far down this row's own children have been read.</summary>
    internal int ListedLimit { get; private set; }

    /// <summary>The work that is loading this node's children.</summary>
    internal Task Loading { get; set; }

    /// <summary>A file.</summary>
    public bool IsFile => Entry is { IsLeaf: true };

    /// <summary>How far the whole trip up to the top is.</summary>
    public int Depth => Parent is null ? 0 : Parent.Depth + 1;

    /// <summary>The children, as they were set.</summary>
    public IReadOnlyList<SpaceNode> Children => _children;

    public string BytesText => SizeFormat.Bytes(Bytes);

    /// <summary>"53 files" on an ordinary row, "53 items" on the one that gathers the small ones.</summary>
    public string FilesText => IsRemainder
        ? $"{SizeFormat.Count(RemainderCount)} item{(RemainderCount == 1 ? "" : "s")}"
        : $"{SizeFormat.Count(Files)} file{(Files == 1 ? "" : "s")}";

    /// <summary>This node's share of <paramref name="whole"/>, from 0 to 1.</summary>
    public double ShareOf(SpaceNode? whole)
        => whole is { Bytes: > 0 }
            ? System.Math.Clamp((double)Bytes / whole.Bytes, 0, 1)
            : 0;

    /// <summary>"&lt;0.1%", not "0%": a row that's real shouldn't be able to round down to nothing.</summary>
    public static string Percent(double share)
    {
        // Rounds to one decimal. A share of 0.1234 gives "12.3%", and 0.5 gives "50%" because
        // "0.#" drops the trailing zero.
        var percent = System.Math.Round(System.Math.Clamp(share, 0, 1) * 100, 1);
        // A share of 0.0004 rounds to 0 and shows as "<0.1%". Only a share of exactly zero shows
        // "0%".
        return share > 0 && percent < 0.1 ? "<0.1%" : percent.ToString("0.#", CultureInfo.CurrentCulture) + "%";
    }

    /// <summary>Whether this is <paramref name="other"/> or one of its ancestors.</summary>
    public bool Contains(SpaceNode? other)
    {
        // Walks up from other, so a node also contains itself. A null other gives false.
        for (var node = other; node is not null; node = node.Parent)
        {
            if (ReferenceEquals(node, this))
                return true;
        }
        return false;
    }

    /// <summary>Top first, then each folder in, ending with this one.</summary>
    public IReadOnlyList<SpaceNode> Path()
    {
        var path = new List<SpaceNode>();
        for (var node = this; node is not null; node = node.Parent)
            path.Add(node);
        // The walk goes from this node up to the top, so it is turned round to put the top first.
        path.Reverse();
        return path;
    }

    /// <summary>
    /// Sets the children, with what never got its own line said as one more row after them.
    /// <paramref name="totalCount"/> is how many children there are in all; the <paramref name="listed"/> are its rows.
    /// </summary>
    internal void SetChildren(IEnumerable<SpaceNode> listed, long totalCount, int limit = int.MaxValue)
    {
        // Rows of zero bytes are dropped, but they still count in totalCount, so they end up among
        // the "smaller items" the remainder row stands for.
        var rows = listed.Where(child => child.Bytes > 0).ToList();
        var shown = rows.Sum(child => child.Bytes);
        // Bytes the listed rows don't explain. For example, a 100-byte folder with 10 children
        // listed as 40, 30 and 20 leaves 10 bytes and 7 items for one remainder row.
        var hidden = Bytes - shown;
        var more = System.Math.Max(0, totalCount - rows.Count);
        // Both are needed: no row for leftover bytes without leftover items, nor for leftover
        // items that weigh nothing.
        if (hidden > 0 && more > 0)
        {
            // The remainder row is always added last, which is what HasUnlisted looks for.
            rows.Add(new SpaceNode(null,
                $"{SizeFormat.Count(more)} smaller item{(more == 1 ? "" : "s")}",
                hidden, 0, this, remainderCount: (int)System.Math.Min(int.MaxValue, more)));
        }
        _children = rows;
        // The default of int.MaxValue means every child was asked for.
        ListedLimit = limit;
        IsLoaded = true;
    }

    public override string ToString() => $"{Name} ({BytesText})";
}

/// <summary>Wraps <paramref name="Node"/> in the visuals a row needs to draw a bar.</summary>
public sealed record SpaceRowViewModel(SpaceNode Node, double Bar, double Share, IBrush Colour)
{
    public string Name => Node.Name;
    public string? Secondary => Node.Secondary;
    public bool HasSecondary => !string.IsNullOrEmpty(Node.Secondary);
    public string BytesText => Node.BytesText;
    public string PercentText => SpaceNode.Percent(Share);
    public string FilesText => Node.FilesText;
    public Symbol Icon => SpaceIcons.For(Node);

    /// <summary>Floored so that the bar's own end is visible.</summary>
    public GridLength FilledWidth
        => new(System.Math.Clamp(Bar, 0.004, 1), GridUnitType.Star);

    public GridLength RemainingWidth
        => new(System.Math.Clamp(1 - Bar, 0, 0.996), GridUnitType.Star);

    /// <summary>What the whole row is read as aloud.</summary>
    public string AutomationName => $"{Name}, {BytesText}, {PercentText}, {FilesText}";

    /// <summary>
    /// The remainder row is checked first. It has no entry, so it can't be opened and its name says
    /// nothing useful.
    /// </summary>
    public string ToolTipText => Node.IsRemainder
        ? "Too small to draw one by one. File System lists every one of them."
        : Node.CanOpen ? "Double-click to look inside" : Node.Name;
}

/// <summary>A single file, with where it is; its kind is decided by its own extension.</summary>
public sealed record SpaceFileRowViewModel(BackupEntry Entry, string Location, double Bar, double Share)
{
    public string Name => Entry.Name;
    public string BytesText => SizeFormat.Bytes(Entry.Size);
    public string PercentText => SpaceNode.Percent(Share);
    public Symbol Icon => SpaceIcons.For(FileKinds.ForName(Entry.Name));
    public IBrush Colour => SpacePalette.KindBrush(FileKinds.ForName(Entry.Name));
    public GridLength FilledWidth => new(System.Math.Clamp(Bar, 0.004, 1), GridUnitType.Star);
    public GridLength RemainingWidth => new(System.Math.Clamp(1 - Bar, 0, 0.996), GridUnitType.Star);
    public string AutomationName => $"{Name}, {BytesText}, in {Location}";
}

/// <summary>One kind of file, with everything behind it added together.</summary>
public sealed record SpaceKindRowViewModel(FileKindTotal Total, string Extensions, double Bar, double Share)
{
    public FileKind Kind => Total.Kind;
    public string Name => FileKinds.Label(Total.Kind);

    /// <summary>What the group is made of, for the line a screen reader reads.</summary>
    public string Description => FileKinds.Description(Total.Kind);

    public string BytesText => SizeFormat.Bytes(Total.Bytes);
    public string PercentText => SpaceNode.Percent(Share);
    public string FilesText => $"{SizeFormat.Count(Total.Files)} file{(Total.Files == 1 ? "" : "s")}";
    public bool HasExtensions => Extensions.Length > 0;
    public Symbol Icon => SpaceIcons.For(Total.Kind);
    public IBrush Colour => SpacePalette.KindBrush(Total.Kind);
    public GridLength FilledWidth => new(System.Math.Clamp(Bar, 0.004, 1), GridUnitType.Star);
    public GridLength RemainingWidth => new(System.Math.Clamp(1 - Bar, 0, 0.996), GridUnitType.Star);
    public string AutomationName => $"{Name}, {BytesText}, {PercentText}, {FilesText}";
}

public sealed record SpaceLegendItem(string Name, IBrush Colour, string PercentText);

/// <summary>One step of where the listing is: a link to that level, or the page itself.</summary>
public sealed partial class SpaceCrumbViewModel : ViewModelBase
{
    private readonly Action<SpaceNode>? _go;

    public SpaceNode? Node { get; }
    public string Name => Node?.Name ?? "…";
    public bool IsFirst { get; }
    public bool IsCurrent { get; }

    /// <summary>What was shelved instead of drawn one by one.</summary>
    public IReadOnlyList<SpaceCrumbViewModel> Hidden { get; } = [];
    public bool IsEllipsis => Hidden.Count > 0;
    /// <summary>
    /// Neither the current level nor the ellipsis navigates when clicked.
    /// </summary>
    public bool IsLink => !IsCurrent && !IsEllipsis;

    internal SpaceCrumbViewModel(SpaceNode node, bool isFirst, bool isCurrent,
        Action<SpaceNode> go)
    {
        Node = node;
        IsFirst = isFirst;
        IsCurrent = isCurrent;
        _go = go;
    }

    /// <summary>
    /// An ellipsis has no node and no action: its name shows as "…" and Go does nothing.
    /// </summary>
    private SpaceCrumbViewModel(IReadOnlyList<SpaceCrumbViewModel> hidden)
    {
        Hidden = hidden;
    }

    internal static SpaceCrumbViewModel Ellipsis(IReadOnlyList<SpaceCrumbViewModel> hidden)
        => new(hidden);

    [RelayCommand]
    private void Go()
    {
        if (Node is not null)
            _go?.Invoke(Node);
    }
}
