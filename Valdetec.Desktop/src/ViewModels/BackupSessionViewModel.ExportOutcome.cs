using System.Collections.Concurrent;
using Valdetec.Core.Categories;
using Valdetec.Core.Messaging;
using Valdetec.Desktop.Services.ExportAll;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

public sealed partial class BackupSessionViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>How long a read may take before its step is worth naming.</summary>
    private static readonly TimeSpan ReadIsWorthNaming = TimeSpan.FromMilliseconds(400);

    /// <summary>Messenger display names, keyed by app. Shared because the desktop learns each one rarely and names it everywhere.</summary>
    private static readonly ConcurrentDictionary<MessengerAppId, string> MessengerNames = new();

    /// <summary>
    /// Chooses what this backup <see cref="ExportSectionViewModel.MarkUnavailable">holds nothing
    /// of</see> instead of ticking it — a section left ticked would only export a thing the
    /// backup does not have.
    /// </summary>
    private ExportSectionViewModel CategorySection(CategoryId category, ExportSectionId id, string title, string description, params ExportOptionViewModel[] options)
    {
        CategoryTint tint = CategoryPalette.For(category);
        var section = new ExportSectionViewModel(id, title, description, Icons.ForCategory(category), tint, Html(tint.Key), options);

        // Only the first nav item for the category counts; if there is none, nav is null.
        SessionNavItemViewModel? nav = CategoryNav.FirstOrDefault(item => item.Category == category);

        // Order matters: the zero-count test must come before the plain Available branch, or an
        // empty category would keep its count and stay exportable. A missing nav item means the
        // backup lacks the category. A nav's own Reason wins over the fallback texts, and
        // Unsupported reads the same as an empty category.
        if (nav == null)
            section.MarkUnavailable("This backup does not hold it.");
        else if (nav.Availability == CategoryAvailability.Available && nav.CountText == SizeFormat.Count(0))
            section.MarkUnavailable("The backup holds none.");
        else if (nav.Availability == CategoryAvailability.Available)
            section.CountText = nav.CountText;
        else
            section.MarkUnavailable(nav.Reason ?? nav.Availability switch
            {
                CategoryAvailability.Empty => "The backup holds none.",
                CategoryAvailability.Locked => "It is locked to the iPhone it came from.",
                CategoryAvailability.Damaged => "Its file in the backup cannot be read.",
                _ => "This backup does not hold it.",
            });

        // The section is always returned, whether or not it was marked unavailable.
        return section;
    }

    /// <summary>
    /// The outcome of one export step — its title, its colour, the page it starts on, and
    /// its lines.
    /// </summary>
    private sealed record ExportOutcome(
        ExportSectionId Id,
        string Title,
        string? Color,
        string StartPage,
        IReadOnlyList<string> Lines,
        bool Failed = false);
}
