using CommunityToolkit.Mvvm.ComponentModel;
using Valdetec.Core.Backups;
using Valdetec.Core.Categories;
using Valdetec.Core.Messaging;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One destination in the session's navigation rail: a labelled, iconed
/// entry that selects a page. Each entry knows the page it leads to, the
/// <see cref="CategoryTint"/> its icon is drawn in, and whether a backup can
/// satisfy it.
/// </summary>
public sealed partial class SessionNavItemViewModel : ViewModelBase
{
    private readonly InstalledApp? _installedApp;
    private readonly IImageDecoder _images;
    private Avalonia.Media.Imaging.Bitmap? _recoveredIcon;
    private bool _iconQueued;

    /// <param name="messengerApp">
    /// The messenger a Messengers entry stands for. There is one entry per
    /// messenger; this is how each one routes to its own view. Null elsewhere.
    /// </param>
    /// <param name="installedApp">
    /// The application whose artwork this entry carries, when it stands for one
    /// recovered from the backup — its dedicated and extra destinations included.
    /// Null for any other entry.
    /// </param>
    public SessionNavItemViewModel(string title, Symbol icon, ICategoryProvider? provider = null,
        MessengerAppId? messengerApp = null, InstalledApp? installedApp = null,
        IImageDecoder? images = null)
    {
        Title = title;
        Icon = icon;
        Provider = provider;
        MessengerApp = messengerApp;
        _installedApp = installedApp;
        // Falls back to the shared default decoder when none is given.
        _images = images ?? ImageDecoder.Default;
    }

    public string Title { get; }
    public Symbol Icon { get; }
    /// <summary>
    /// A category entry takes its category's tint; any other page is tinted by its icon symbol.
    /// </summary>
    public CategoryTint Tint => Provider is { } p ? CategoryPalette.For(p.Id) : CategoryPalette.ForPage(Icon);
    public MessengerAppId? MessengerApp { get; }

    /// <summary>
    /// The artwork recovered out of the backup for the application this entry
    /// stands for — null when it carries none, which leaves <see cref="Icon"/>
    /// showing. Decoded once, the first time the rail asks.
    /// </summary>
    public Avalonia.Media.Imaging.Bitmap? RecoveredIcon
    {
        get
        {
            // Reading HasRecoveredIcon or ShowSymbolIcon also runs this getter, so either can
            // start the decode. The flag is set before the decode starts, so repeated reads start
            // at most one.
            if (!_iconQueued)
            {
                _iconQueued = true;
                // Entries with no app, or an app without artwork, never decode and always return
                // null here.
                if (_installedApp is { HasIcon: true })
                    _ = LoadRecoveredIconAsync();
            }
            return _recoveredIcon;
        }
    }

    public bool HasRecoveredIcon => RecoveredIcon is not null;
    public bool ShowSymbolIcon => RecoveredIcon is null;

    /// <summary>
    /// The category this entry opens, or null for a page that is not one of
    /// Valdetec's own categories.
    /// </summary>
    public ICategoryProvider? Provider { get; }
    public CategoryId? Category => Provider?.Id;

    /// <summary>Null until the backup has been checked for this category.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(IsDimmed), nameof(IconOpacity), nameof(StatusSymbol),
        nameof(RailStatusText), nameof(ShowRailStatus), nameof(TileText), nameof(AutomationName))]
    public partial CategoryAvailability? Availability { get; set; }

    /// <summary>
    /// How many items this category holds, where the count is cheap to know.
    /// Null while unknown or where the number would be misleading.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCount), nameof(ShowRailStatus), nameof(TileText), nameof(AutomationName))]
    public partial string? CountText { get; set; }

    /// <summary>Why an unavailable category is unavailable, shown on hover.</summary>
    [ObservableProperty]
    public partial string? Reason { get; set; }

    public bool HasCount => CountText is not null;

    /// <summary>
    /// True once it is known the backup cannot satisfy this category.
    /// </summary>
    public bool IsDimmed => Availability is CategoryAvailability.NotInBackup
        or CategoryAvailability.Locked or CategoryAvailability.Damaged;

    public double IconOpacity => IsDimmed ? 0.55 : 1;

    public Symbol StatusSymbol => Availability switch
    {
        CategoryAvailability.Locked => Symbol.LockClosed,
        CategoryAvailability.NotInBackup => Symbol.Dismiss,
        CategoryAvailability.Damaged => Symbol.Dismiss,
        _ => Symbol.Document,
    };

    /// <summary>
    /// What to say beside the icon. Deliberately short: just why the category
    /// cannot be read.
    /// </summary>
    public string? RailStatusText => Availability switch
    {
        CategoryAvailability.Locked => "Locked",
        CategoryAvailability.NotInBackup => "Not in backup",
        CategoryAvailability.Damaged => "Damaged",
        _ => null,
    };

    /// <summary>
    /// False once a count is shown — the second line would only repeat a fact
    /// the first line already carries.
    /// </summary>
    public bool ShowRailStatus => IsDimmed && !HasCount;

    /// <summary>
    /// The second line of the overview tile: the item count where the value is
    /// meaningful, otherwise the specific reason the category is dimmed rather
    /// than a generic "Unavailable" for every card.
    /// </summary>
    public string TileText => CountText ?? Availability switch
    {
        CategoryAvailability.Locked => "Locked to its device",
        CategoryAvailability.NotInBackup => "Not in this backup",
        CategoryAvailability.Damaged => "Damaged",
        _ => "…",
    };

    /// <summary>
    /// With a count, the count is read out; without one, only dimmed entries add "unavailable".
    /// </summary>
    public string AutomationName =>
        CountText is not null ? $"{Title}, {CountText}"
        : IsDimmed ? $"{Title}, unavailable"
        : Title;

    public void Apply(CategoryPresence presence)
    {
        ArgumentNullException.ThrowIfNull(presence);
        Availability = presence.Availability;
        Reason = presence.Reason;
        // Empty is not a dimmed state, so it shows as an empty category counted "0". Other
        // availabilities leave any existing count as it was.
        if (presence.Availability == CategoryAvailability.Empty)
            CountText = "0";
    }

    private async Task LoadRecoveredIconAsync()
    {
        // The decode asks for 64 and names the image after the bundle id. ConfigureAwait(true)
        // resumes on the captured context, so the property-change notifications below are raised
        // there.
        var bitmap = await _images.DecodeAsync(
            _installedApp!.BundleId + ".png", _installedApp.IconBytes, 64, CancellationToken.None).ConfigureAwait(true);
        // A failed decode leaves the symbol icon showing and raises nothing. Because of the flag,
        // it is not retried.
        if (bitmap is null) return;

        _recoveredIcon = bitmap;
        // HasRecoveredIcon and ShowSymbolIcon are derived from RecoveredIcon and need their own
        // notifications.
        OnPropertyChanged(nameof(RecoveredIcon));
        OnPropertyChanged(nameof(HasRecoveredIcon));
        OnPropertyChanged(nameof(ShowSymbolIcon));
    }
}
