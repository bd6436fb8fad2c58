/*
 * Wraps one Contact for a list row and detail pane, deriving display strings and visibility flags
 * from it. The avatar loads lazily: the first read of Avatar starts a fetch through the optional
 * byte callback, decodes the bytes on a thread-pool task, then raises change notifications so
 * bindings re-read Avatar, HasAvatar and ShowInitials. Phone and email rows are built once and
 * cached, while the other properties recompute on every read.
 */
using System.Globalization;
using Avalonia.Media.Imaging;
using Valdetec.Core.Categories;

namespace Valdetec.Desktop.ViewModels;

public sealed partial class ContactRowViewModel(
    Contact contact,
    Func<long, CancellationToken, Task<byte[]?>>? avatarBytes = null) : ViewModelBase
{
    /// <summary>
    /// Guards the fetch so it starts at most once per instance; a null result or failed decode is
    /// never retried.
    /// </summary>
    private bool _queued;
    private Bitmap? _avatar;
    private IReadOnlyList<ContactPointRow>? _phoneRows;
    private IReadOnlyList<ContactPointRow>? _emailRows;

    public Contact Contact { get; } = contact;

    /// <summary>The contact's stored thumbnail, decoded off the UI thread the first time it's seen.</summary>
    public Bitmap? Avatar
    {
        get
        {
            if (!_queued)
            {
                _queued = true;
                // Fire-and-forget, so this first read still returns null and ShowInitials stays
                // true until decoding finishes.
                if (avatarBytes is not null) _ = LoadAvatarAsync();
            }
            return _avatar;
        }
    }

    public bool HasAvatar => Avatar is not null;
    public bool ShowInitials => Avatar is null;

    private async Task LoadAvatarAsync()
    {
        // ConfigureAwait(true) resumes on the captured synchronization context, so the change
        // notifications below are raised there.
        byte[]? data = await avatarBytes!(Contact.PhotoRecordId, CancellationToken.None).ConfigureAwait(true);
        if (data is null) return;
        // Set as soon as bytes exist, so it can be true while Avatar stays null if decoding fails.
        HasStoredPicture = true;
        OnPropertyChanged(nameof(HasStoredPicture));
        Bitmap? bitmap = await Task.Run(() =>
        {
            // Decodes to 96 pixels wide; any decode exception yields null and the initials remain
            // shown.
            try { using var stream = new MemoryStream(data, writable: false); return Bitmap.DecodeToWidth(stream, 96, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality); }
            catch (Exception) { return null; }
        }).ConfigureAwait(true);
        if (bitmap is not null)
        {
            _avatar = bitmap;
            OnPropertyChanged(nameof(Avatar));
            OnPropertyChanged(nameof(HasAvatar));
            OnPropertyChanged(nameof(ShowInitials));
        }
    }

    public string DisplayName => Contact.DisplayName;

    /// <summary>
    /// Takes the first non-blank value, in the order formatted phones, trimmed emails, then
    /// organization, that differs from the display name; e.g. name "Acme" with no phones or emails
    /// and organization "Acme" gives an empty string.
    /// </summary>
    public string DetailLine =>
        Contact.Phones.Select(phone => PhoneNumberDisplay.Format(phone.Value))
            .Concat(Contact.Emails.Select(email => email.Value.Trim()))
            .Append(Contact.Organization)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value) && value != Contact.DisplayName) ?? string.Empty;

    public bool HasDetail => DetailLine.Length > 0;

    public string CreatedText => FormatDate(Contact.CreatedAt);
    public string ModifiedText => FormatDate(Contact.ModifiedAt);
    public bool HasCreated => Contact.CreatedAt is not null;
    public bool HasModified => Contact.ModifiedAt is not null;
    public bool HasBirthday => Contact.Birthday is not null;
    /// <summary>
    /// Years of 1604 or earlier count as missing, so only month and day are shown, formatted
    /// against leap year 2000 so that February 29 is still a valid date.
    /// </summary>
    public string BirthdayText => Contact.Birthday is { Year: > 1604 } birthday
        ? birthday.ToString("MMMM d, yyyy", CultureInfo.CurrentCulture)
        : Contact.Birthday is { } fallback
            ? new DateTime(2000, fallback.Month, fallback.Day, 12, 0, 0).ToString("MMMM d", CultureInfo.CurrentCulture)
            : string.Empty;
    public bool HasLinkedCards => Contact.SourceRecordIds.Count > 1;
    /// <summary>
    /// Wording depends on whether separate contacts were merged or linked cards were combined.
    /// </summary>
    public string LinkedCardsText => Contact.SeparateContacts > 1
        ? $"Combined from {Contact.SeparateContacts} separate contacts on the iPhone with the same {(Contact.HasName ? "name" : "number or address")}"
        : $"Combined from {Contact.SourceRecordIds.Count} linked cards on the iPhone";
    public bool HasDetails => HasNickname || HasBirthday || HasLinkedCards;
    public bool HasHistory => HasCreated || HasModified;
    public bool HasStoredPicture { get; private set; }
    public bool HasJob => !string.IsNullOrWhiteSpace(Contact.JobTitle) || !string.IsNullOrWhiteSpace(Contact.Department);
    public string JobText => string.Join(" · ", new[] { Contact.JobTitle, Contact.Department }.Where(value => !string.IsNullOrWhiteSpace(value)));
    public bool HasNickname => !string.IsNullOrWhiteSpace(Contact.Nickname);
    public bool HasNote => !string.IsNullOrWhiteSpace(Contact.Note);
    public IReadOnlyList<ContactPointRow> PhoneRows => _phoneRows ??= ContactPointRow.From(Contact.Phones);
    public IReadOnlyList<ContactPointRow> EmailRows => _emailRows ??= ContactPointRow.From(Contact.Emails);

    /// <summary>
    /// Converts to local time first; a null date gives an empty string.
    /// </summary>
    private static string FormatDate(DateTimeOffset? value) => value?.ToLocalTime().ToString(
        "MMMM d, yyyy h:mm tt", CultureInfo.CurrentCulture) ?? string.Empty;

    public string Initials
    {
        get
        {
            // Contacts without a name get "#" rather than initials.
            if (!Contact.HasName) return "#";
            Span<char> initials = stackalloc char[2];
            var count = 0;
            // Uses the first character of up to two space-separated words, skipping words that
            // begin with punctuation; "& co" gives "C", and no usable word gives "?".
            foreach (var part in Contact.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!char.IsLetterOrDigit(part[0])) continue;
                initials[count++] = char.ToUpperInvariant(part[0]);
                if (count == 2) break;
            }
            return count > 0 ? new string(initials[..count]) : "?";
        }
    }

    /// <summary>
    /// Text fields use culture-aware case-insensitive matching; phones are matched on their stored
    /// values, not the formatted text.
    /// </summary>
    public bool Matches(string term) => Contact.DisplayName.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
        (Contact.Organization?.Contains(term, StringComparison.CurrentCultureIgnoreCase) ?? false) ||
        (Contact.Nickname?.Contains(term, StringComparison.CurrentCultureIgnoreCase) ?? false) ||
        (Contact.JobTitle?.Contains(term, StringComparison.CurrentCultureIgnoreCase) ?? false) ||
        (Contact.Department?.Contains(term, StringComparison.CurrentCultureIgnoreCase) ?? false) ||
        Contact.Phones.Any(p => p.Value.Contains(term, StringComparison.OrdinalIgnoreCase)) ||
        Contact.Emails.Any(p => p.Value.Contains(term, StringComparison.OrdinalIgnoreCase));
}
