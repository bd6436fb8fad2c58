using Avalonia.Media.Imaging;
using Valdetec.Core.Backups;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One installed app in the backup's catalogue, shaped so the view has nothing to compute.
/// </summary>
/// <remarks>
/// The icon is fetched lazily at thumbnail size, and the initials fill the gap while it loads
/// or when there is none to load.
/// </remarks>
public sealed class AppRowViewModel : ViewModelBase
{
    private readonly IImageDecoder _images;
    private Bitmap? _icon;
    private bool _iconQueued;

    public AppRowViewModel(InstalledApp app, IImageDecoder? images = null)
    {
        ArgumentNullException.ThrowIfNull(app);
        App = app;
        // With no decoder given, the shared default is used.
        _images = images ?? ImageDecoder.Default;
    }

    /// <summary>The catalogued entry itself, for anything not worth a property of its own.</summary>
    public InstalledApp App { get; }

    /// <summary>The display name.</summary>
    public string Label => App.Label;

    /// <summary>The bundle identifier.</summary>
    public string BundleId => App.BundleId;

    /// <summary>The version as a line of text, empty when the record names none.</summary>
    public string VersionText => App.ShortVersion is { Length: > 0 } shortVersion ? shortVersion : App.Version ?? string.Empty;

    /// <summary>Whether there is a version line to print at all.</summary>
    public bool HasVersion => VersionText.Length > 0;

    /// <summary>
    /// The home-screen icon, or <see langword="null"/> until one has been read and decoded.
    /// </summary>
    public Bitmap? Icon
    {
        get
        {
            // The first read of Icon, normally by a binding, starts the load. It runs once per
            // row: an app without an icon, or one whose decode fails, is never tried again.
            if (!_iconQueued)
            {
                _iconQueued = true;
                if (App.HasIcon)
                {
                    // Not awaited, so the getter returns null at once and the property-change
                    // notices deliver the bitmap later.
                    _ = LoadIconAsync();
                }
            }
            return _icon;
        }
    }

    /// <summary>Whether an icon is on screen, which is what stops the initials showing over it.</summary>
    public bool HasIcon => Icon is not null;

    /// <summary>Whether the letters are drawn: no icon has been loaded.</summary>
    public bool ShowInitials => Icon is null;

    /// <summary>Up to two capital letters from the label's first two words: "Maps" → "M", "App Store" → "AS".</summary>
    public string Initials
    {
        get
        {
            Span<char> letters = stackalloc char[2];
            int count = 0;
            foreach (string word in Label.Split(
                [' ', '.', '-', '_'], StringSplitOptions.RemoveEmptyEntries))
            {
                // Split drops empty entries, so word[0] always exists. Words that start with
                // punctuation or a symbol give no letter.
                if (!char.IsLetterOrDigit(word[0]))
                {
                    continue;
                }
                // Uppercased invariantly so the letters don't depend on the machine's culture.
                letters[count++] = char.ToUpperInvariant(word[0]);
                if (count == letters.Length)
                {
                    break;
                }
            }
            // A label with no usable word, including an empty one, shows "?".
            return count > 0 ? new string(letters[..count]) : "?";
        }
    }

    /// <summary>Whether a search term finds it: name and bundle identifier, case-insensitively.</summary>
    public bool Matches(string term)
        => Label.Contains(term, StringComparison.CurrentCultureIgnoreCase)
        || BundleId.Contains(term, StringComparison.OrdinalIgnoreCase);

    private async Task LoadIconAsync()
    {
        // Resuming on the captured context raises the property-change notices on the thread that
        // read Icon, which for a binding is the window's thread.
        Bitmap? bitmap = await _images.DecodeAsync(
            BundleId + ".png", App.IconBytes, 96).ConfigureAwait(true);
        // Nothing decoded, so the initials stay.
        if (bitmap is null)
        {
            return;
        }
        _icon = bitmap;
        // HasIcon and ShowInitials are computed from Icon, so all three are raised together.
        OnPropertyChanged(nameof(Icon));
        OnPropertyChanged(nameof(HasIcon));
        OnPropertyChanged(nameof(ShowInitials));
    }
}
