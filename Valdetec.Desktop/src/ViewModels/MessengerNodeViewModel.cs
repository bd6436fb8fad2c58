using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdetec.Core.Messaging;

namespace Valdetec.Desktop.ViewModels;

/// <summary>A node in the explorer tree whose children load one page at a time.</summary>
public sealed partial class MessengerNodeViewModel : ViewModelBase
{
    public MessengerNodeViewModel(MessengerNode node, int depth)
    {
        Node = node;
        Depth = depth;
    }

    public MessengerNode Node { get; }

    public int Depth { get; }

    public string Title => Node.Title;

    public string Subtitle => Node.Subtitle ?? Node.Kind.ToString();

    /// <summary>
    /// Each depth level indents 14 units; depth 3 gives a left margin of 42.
    /// </summary>
    public Thickness Indent => new(Depth * 14d, 0, 0, 0);

    /// <summary>True when the node can be expanded to reveal its children.</summary>
    public bool CanExpand => !IsExpanded && Node.ChildCount is null or > 0;

    /// <summary>True when more children remain past the loaded page.</summary>
    public bool HasMoreChildren => IsExpanded && NextChildCursor is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanExpand), nameof(HasMoreChildren))]
    public partial bool IsExpanded { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMoreChildren))]
    public partial MessengerCursor? NextChildCursor { get; set; }
}
