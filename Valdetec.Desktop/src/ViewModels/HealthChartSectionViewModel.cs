/*
 * Builds the view model for one top-level health chart section from a group and its parts, taking
 * the title and look from the group and flattening every part's cards into one list at
 * construction. Visibility and the count text are observable and left for callers to set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Valdetec.Core.Categories;
using Valdetec.Desktop.Services;
using System.Collections.Generic;
using System.Linq;

namespace Valdetec.Desktop.ViewModels;

/// <summary>A top-level section. Its cards may be grouped into <see cref="Parts"/>;
/// <see cref="Cards"/> is the flat list over all of them.</summary>
public sealed partial class HealthChartSectionViewModel : ViewModelBase
{
    public HealthChartSectionViewModel(HealthChartGroup group, IReadOnlyList<HealthChartPartViewModel> parts)
    {
        Group = group;
        Title = HealthChartCatalog.Title(group);
        Look = HealthLooks.For(group);
        Parts = parts;

        // The flat list is built once, in part order and then card order within each part.
        var cards = new List<HealthChartCardViewModel>();
        cards.AddRange(parts.SelectMany(part => part.Cards));
        Cards = [.. cards];
    }

    public HealthChartGroup Group { get; }
    public string Title { get; }
    public HealthLook Look { get; }
    public IReadOnlyList<HealthChartPartViewModel> Parts { get; }

    /// <summary>
    /// False when there are no parts or every part is untitled.
    /// </summary>
    public bool HasParts => Parts.Any(part => part.HasTitle);

    public IReadOnlyList<HealthChartCardViewModel> Cards { get; }

    /// <summary>
    /// Re-evaluated on each read; nothing here raises a change notice for it.
    /// </summary>
    public IEnumerable<HealthChartCardViewModel> ShownCards =>
        Cards.Where(card => card.IsShown);

    [ObservableProperty]
    public partial bool IsShown { get; set; }

    [ObservableProperty]
    public partial string Count { get; set; } = string.Empty;
}
