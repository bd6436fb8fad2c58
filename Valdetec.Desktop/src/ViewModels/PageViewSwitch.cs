using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdetec.Desktop.ViewModels;

/// <summary>One way a page's detail can be looked at, and whether it is the way now shown.</summary>
public sealed partial class PageViewOption : ViewModelBase
{
    /// <summary>Creates an option with its label, not chosen until the switch says it.</summary>
    public PageViewOption(string label)
    {
        // The label is not checked for null.
        Label = label;
    }

    /// <summary>What the option reads as.</summary>
    public string Label { get; }

    /// <summary>Whether this option is the way now shown.</summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}

/// <summary>The choice between a page's ways of showing one thing: one bar over them, one way chosen.</summary>
public sealed partial class PageViewSwitch : ViewModelBase
{
    private readonly Action<PageViewOption> _selected;

    /// <summary>Builds a switch over the given options, naming, on a choice, how it is shown.</summary>
    public PageViewSwitch(
        IReadOnlyList<PageViewOption> options,
        Action<PageViewOption> selected)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(selected);
        Options = options;
        _selected = selected;
    }

    /// <summary>The ways a page can be looked at, in the order the bar writes them.</summary>
    public IReadOnlyList<PageViewOption> Options { get; }

    /// <summary>Chooses the given option and tells the page.</summary>
    [RelayCommand]
    private void Select(PageViewOption option)
    {
        // A null option, or re-choosing the current one, changes nothing and does not call back to
        // the page.
        if (option is null || option.IsSelected)
        {
            return;
        }

        foreach (var existing in Options)
        {
            // Afterwards exactly one option is selected. The match is by reference, so two options
            // with the same label stay distinct.
            existing.IsSelected = ReferenceEquals(existing, option);
        }

        // Called after the flags are set, so the page reads the new choice.
        _selected(option);
    }
}
