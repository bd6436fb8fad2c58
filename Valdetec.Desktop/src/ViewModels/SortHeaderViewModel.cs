using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Catalog;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One column's sorting state: which key the column sorts by, whether it is
/// the active sort, and which way. Owned by <see cref="FilesViewModel"/>, which
/// also owns the one place a sort actually happens.
/// </summary>
public sealed partial class SortHeaderViewModel : ViewModelBase
{
    private readonly FilesViewModel _owner;

    /// <summary>
    /// Key and Text are fixed for the header's lifetime. Only the owner's assembly creates headers,
    /// and only it can set IsActive and Descending.
    /// </summary>
    internal SortHeaderViewModel(FilesViewModel owner, SortKey key, string text)
    {
        _owner = owner;
        Key = key;
        Text = text;
    }

    /// <summary>The sort this column performs.</summary>
    public SortKey Key { get; }

    /// <summary>The column's visible name.</summary>
    public string Text { get; }

    /// <summary>True when the table is sorted by this column.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutomationName))]
    public partial bool IsActive { get; internal set; }

    /// <summary>True for a descending sort on this column. Has no meaning when <see cref="IsActive"/> is false.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DirectionSymbol), nameof(AutomationName))]
    public partial bool Descending { get; internal set; }

    /// <summary>The icon showing the current direction.</summary>
    public Symbol DirectionSymbol => Descending ? Symbol.ArrowDown : Symbol.ArrowUp;

    /// <summary>What a screen reader says for the sort button.</summary>
    public string AutomationName =>
        IsActive
            ? $"Sort by {Text}, sorted {(Descending ? "descending" : "ascending")}"
            : $"Sort by {Text}";

    /// <summary>
    /// The header only forwards its key. It never flips its own direction, because the owner sets
    /// Descending and IsActive. The toolkit generates an async SortCommand that by default refuses
    /// a second run while a sort is still in progress.
    /// </summary>
    [RelayCommand]
    private Task SortAsync() => _owner.SortByAsync(Key);
}
