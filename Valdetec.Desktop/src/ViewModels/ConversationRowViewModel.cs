using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdetec.Core.Categories;

namespace Valdetec.Desktop.ViewModels;

using System.Globalization;
using Valdetec.Desktop.Services;

/// <summary>
/// One conversation in the list. Holds the immutable Core record and adds
/// only presentation derivations: counts as text, dates as local strings,
/// the display name, and the avatar initials.
/// </summary>
public sealed partial class ConversationRowViewModel : ViewModelBase
{
    /// <summary>
    /// Kept past construction because Matches also asks the resolver about raw participant handles.
    /// </summary>
    private readonly HandleResolver? _names;

    public ConversationRowViewModel(
        Conversation conversation,
        HandleResolver? names = null,
        Func<long, CancellationToken, Task<byte[]?>>? avatarBytes = null)
    {
        Conversation = conversation;
        _names = names;
        // Resolved once here, so a later change to the resolver's contacts does not rename an
        // existing row.
        DisplayName = ResolveName(conversation, names);
        _avatarBytes = avatarBytes;

        // A one-to-one thread maps back to a contact through its raw handle;
        // group chats and renamed threads have no single contact.
        _avatarContactId = conversation.Participants.Count == 1
            ? names?.ResolveContact(conversation.Participants[0])?.Id
            : !conversation.IsGroup && !conversation.HasCustomName
                ? names?.ResolveContact(conversation.DisplayName)?.Id
                : null;
    }

    private readonly Func<long, CancellationToken, Task<byte[]?>>? _avatarBytes;
    private readonly long? _avatarContactId;
    private Bitmap? _avatar;
    private bool _avatarQueued;

    /// <summary>
    /// The contact's photo, decoded small for the row. The first read kicks
    /// off the load.
    /// </summary>
    public Bitmap? Avatar
    {
        get
        {
            // The flag is set before any load starts. HasAvatar and ShowInitials both read Avatar,
            // and repeated binding reads must start at most one fetch. A row with no loader or no
            // contact is never tried again.
            if (!_avatarQueued)
            {
                _avatarQueued = true;

                if (_avatarBytes is not null && _avatarContactId is { } contactId)
                {
                    // Not awaited: the getter returns null now, and the notifications below update
                    // the row when the photo lands.
                    LoadAvatarAsync(contactId);
                }
            }

            return _avatar;
        }
    }

    /// <summary>True once the photo has loaded.</summary>
    public bool HasAvatar => Avatar is not null;

    /// <summary>No photo — the ring falls back to the letter.</summary>
    public bool ShowInitials => Avatar is null;

    private async Task LoadAvatarAsync(long contactId)
    {
        // ConfigureAwait(true) resumes on the caller's context, so the property changes below are
        // raised on the thread that read Avatar.
        var bytes = await _avatarBytes!(contactId, CancellationToken.None).ConfigureAwait(true);

        if (bytes is null)
        {
            return;
        }

        // The decode runs off the calling thread. Bytes that fail to decode are treated like no
        // photo, and the initials stay.
        var bitmap = await Task.Run(() =>
        {
            try
            {
                using var stream = new MemoryStream(bytes, writable: false);
                // Decoded small: the row shows a portrait, not the full image.
                return Bitmap.DecodeToWidth(
                    stream,
                    96,
                    Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
            }
            catch (Exception)
            {
                return null;
            }
        }).ConfigureAwait(true);

        if (bitmap is not null)
        {
            _avatar = bitmap;
            // HasAvatar and ShowInitials are computed from Avatar, so each needs its own
            // notification.
            OnPropertyChanged(nameof(Avatar));
            OnPropertyChanged(nameof(HasAvatar));
            OnPropertyChanged(nameof(ShowInitials));
        }
    }

    public Conversation Conversation { get; }

    public long ChatRowId => Conversation.ChatRowId;

    public string DisplayName { get; }

    private static string ResolveName(Conversation conversation, HandleResolver? names)
    {
        // A custom thread name is shown as stored, never replaced by resolved participant names.
        if (names is null || conversation.HasCustomName)
        {
            return conversation.DisplayName;
        }

        if (conversation.Participants.Count == 0)
        {
            // No roster: resolve the stored name the way a one-to-one
            // resolves its handle.
            return names.Resolve(conversation.DisplayName);
        }

        // For example, four handles resolving to Ann, Bob, Cy and Di give "Ann, Bob & 2 more".
        var resolved = conversation.Participants.Select(names.Resolve).ToList();

        return resolved.Count switch
        {
            1 => resolved[0],
            2 => $"{resolved[0]} & {resolved[1]}",
            _ => $"{resolved[0]}, {resolved[1]} & {resolved.Count - 2} more"
        };
    }

    public string Preview => Conversation.LastMessagePreview;

    public bool HasPreview => !string.IsNullOrEmpty(Conversation.LastMessagePreview);

    /// <summary>
    /// Short date in local time. A thread with no last message shows no date.
    /// </summary>
    public string DateText => Conversation.LastMessageTime is { } time
        ? time.ToLocalTime().ToString("d", CultureInfo.CurrentCulture)
        : string.Empty;

    public string CountText => SizeFormat.Count(Conversation.MessageCount);

    /// <summary>
    /// One character on the avatar disc: "#" for a bare handle, otherwise the
    /// name's first letter or digit, upper-cased.
    /// </summary>
    public string Initials
    {
        get
        {
            // Checked before the letter scan, so a phone number shows "#" rather than its first
            // digit.
            if (HandleResolver.LooksLikeHandle(DisplayName))
            {
                return "#";
            }

            var name = DisplayName;

            for (var i = 0; i < name.Length; i++)
            {
                var c = name[i];

                if (char.IsLetterOrDigit(c))
                {
                    return char.ToUpperInvariant(c).ToString();
                }
            }

            // Reached when no character is a letter or digit, including an empty name.
            return "#";
        }
    }

    /// <summary>
    /// Names compare case-insensitively under the current culture, and raw handles compare
    /// ordinally. The stored name goes through the resolver only for one-to-one threads without a
    /// custom name, the same rule the avatar lookup uses.
    /// </summary>
    public bool Matches(string term)
        => DisplayName.Contains(term, StringComparison.CurrentCultureIgnoreCase)
            || Conversation.DisplayName.Contains(term, StringComparison.CurrentCultureIgnoreCase)
            || Conversation.Participants.Any(participant =>
                   participant.Contains(term, StringComparison.OrdinalIgnoreCase)
                   || _names?.ResolveName(participant)?.Contains(term, StringComparison.CurrentCultureIgnoreCase) == true)
            || (!Conversation.IsGroup
                && !Conversation.HasCustomName
                && _names?.ResolveName(Conversation.DisplayName)?.Contains(term, StringComparison.CurrentCultureIgnoreCase) == true);

    // ----- Per-thread tick -----

    [ObservableProperty]
    private bool isTicked;

    /// <summary>Wired once by the panel: tick membership just moved.</summary>
    internal Action? TickChanged { get; set; }

    /// <summary>
    /// Fires on every change, including ones set in code. It does nothing until the panel wires
    /// TickChanged.
    /// </summary>
    partial void OnIsTickedChanged(bool value) => TickChanged?.Invoke();
}
