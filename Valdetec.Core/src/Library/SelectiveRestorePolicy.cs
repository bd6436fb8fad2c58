using System.Collections.Generic;
using System.Linq;
using Valdetec.Core.Categories;

namespace Valdetec.Core.Library;

/// <summary>
/// Which restore categories Valdetec offers at all, and the exact files each
/// one is allowed to touch.
/// </summary>
public static class SelectiveRestorePolicy
{
    /// <summary>
    /// Categories whose data is entirely confined to domains/folders this
    /// policy names.
    /// </summary>
    public static IReadOnlyList<CategoryId> Offered { get; } =
    [
        CategoryId.Contacts,
        CategoryId.Calendar,
        CategoryId.Notes,
        CategoryId.Messages,
        CategoryId.CallHistory,
        CategoryId.Voicemail,
        CategoryId.Safari,
        CategoryId.Photos,
        CategoryId.VoiceMemos,
    ];

    /// <summary>
    /// Categories that are discoverable in the UI but <b>not</b> restorable
    /// through an ordinary file replace, with the reason shown to the user.
    /// </summary>
    public static IReadOnlyList<UnofferedRestoreCategory> NotOffered { get; } =
    [
        new("WhatsApp",
            "WhatsApp keeps its sign-in in the iPhone's keychain, which a "
            + "category restore cannot carry. Restoring only its files can make "
            + "WhatsApp ask to verify your number again and replace the chats "
            + "from its own cloud backup. Use Everything for WhatsApp until a "
            + "spare-phone run proves a safe way."),
        new("Other apps' data",
            "An app's data is only safe to restore together with the matching "
            + "app version and keychain items. Use Everything for apps."),
    ];

    /// <summary>
    /// IsOffered and ScopesFor read this table, not the Offered list. A category added to Offered
    /// without an entry here is reported as not offered, and ScopesFor throws for it.
    /// </summary>
    static readonly Dictionary<CategoryId, RestoreCategoryScope[]> Scopes = new()
    {
        [CategoryId.Photos] = [RestoreCategoryScope.WholeDomain("CameraRollDomain")],
        // Messages keep their data under Library/SMS in both HomeDomain and
        // MediaDomain.
        [CategoryId.Messages] =
        [
            RestoreCategoryScope.Directory("HomeDomain", "Library/SMS"),
            RestoreCategoryScope.Directory("MediaDomain", "Library/SMS"),
        ],
        [CategoryId.Contacts] = [RestoreCategoryScope.Directory("HomeDomain", "Library/AddressBook")],
        [CategoryId.CallHistory] = [RestoreCategoryScope.Directory("HomeDomain", "Library/CallHistoryDB")],
        [CategoryId.Voicemail] = [RestoreCategoryScope.Directory("HomeDomain", "Library/Voicemail")],
        [CategoryId.Calendar] = [RestoreCategoryScope.Directory("HomeDomain", "Library/Calendar")],
        [CategoryId.Safari] = [RestoreCategoryScope.Directory("HomeDomain", "Library/Safari")],
        // NoteStore.sqlite lives in the group; note bodies live in AppDomain.
        // Both are the Notes category's data and nothing else's.
        [CategoryId.Notes] =
        [
            RestoreCategoryScope.WholeDomain("AppDomainGroup-group.com.apple.notes"),
            RestoreCategoryScope.WholeDomain("AppDomain-com.apple.mobilenotes"),
        ],
        // The shared Voice Memos group domain plus the MediaDomain
        // Media/Recordings folder.
        [CategoryId.VoiceMemos] =
        [
            RestoreCategoryScope.WholeDomain("AppDomainGroup-group.com.apple.VoiceMemos.shared"),
            RestoreCategoryScope.Directory("MediaDomain", "Media/Recordings"),
        ],
    };

    /// <summary>
    /// Suffix matching alone counts SQLite sidecars as databases. For example, "sms.db-wal" matches
    /// "-wal", so a database and its journal files are classified alike.
    /// </summary>
    static readonly string[] DatabaseSuffixes =
        [".db", ".sqlite", ".sqlitedb", ".sqlite3", ".storedata", "-wal", "-shm", "-journal"];

    /// <summary>
    /// The file scopes <paramref name="category"/> is allowed to replace.
    /// </summary>
    /// <exception cref="System.ArgumentException">
    /// <paramref name="category"/> has no file-scope rule, so Valdetec does
    /// not restore it.
    /// </exception>
    public static IReadOnlyList<RestoreCategoryScope> ScopesFor(CategoryId category)
        => Scopes.TryGetValue(category, out var scopes)
            ? scopes
            : throw new System.ArgumentException(
                $"Restore category '{category}' has no complete file-scope rule.",
                nameof(category));

    /// <summary>Whether this category has a file-scope rule and can be restored on its own.</summary>
    public static bool IsOffered(CategoryId category) => Scopes.ContainsKey(category);

    /// <summary>
    /// Exact user-facing name for an offered category.
    /// </summary>
    public static string Title(CategoryId category) => category switch
    {
        CategoryId.Photos => "Photos",
        CategoryId.Messages => "Messages",
        CategoryId.Contacts => "Contacts",
        CategoryId.CallHistory => "Call history",
        CategoryId.Voicemail => "Voicemail",
        CategoryId.Calendar => "Calendar",
        CategoryId.Safari => "Safari",
        CategoryId.Notes => "Notes",
        CategoryId.VoiceMemos => "Voice Memos",
        _ => category.ToString(),
    };

    /// <summary>
    /// A short sentence about <i>what</i> the category contains and, where it
    /// honestly differs from people's assumption, what it does <b>not</b>
    /// contain.
    /// </summary>
    public static string Describe(CategoryId category) => category switch
    {
        CategoryId.Photos =>
            "The Camera Roll as it is in the backup. Photos kept only in iCloud are not in a backup and are not restored.",
        CategoryId.Messages => "Messages and iMessage history with their attachments.",
        CategoryId.Contacts => "Every contact, with photos.",
        CategoryId.CallHistory => "The Recents list in Phone.",
        CategoryId.Voicemail => "Visual voicemail stored on the iPhone.",
        CategoryId.Calendar => "Calendars and events stored on the iPhone.",
        CategoryId.Safari => "Safari bookmarks, history and Reading List.",
        CategoryId.Notes => "Notes stored on the iPhone (not notes kept only in iCloud).",
        CategoryId.VoiceMemos => "Voice Memos recordings.",
        _ => string.Empty,
    };

    /// <summary>
    /// Whether a backup file is a <b>database</b> (or one of its journal
    /// files) rather than an ordinary document, decided by the suffix of its
    /// file name alone.
    /// </summary>
    public static bool IsDatabaseLike(string relativePath)
    {
        System.ArgumentNullException.ThrowIfNull(relativePath);
        // With no slash, LastIndexOf returns -1 and the whole path is the name.
        // "Library/SMS/sms.db" gives "sms.db". A trailing slash gives an empty name, which matches
        // no suffix.
        var name = relativePath[(relativePath.LastIndexOf('/') + 1)..];
        return DatabaseSuffixes.Any(suffix =>
            name.EndsWith(suffix, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Checks the backup's and the iPhone's iOS versions against each other.
    ///
    /// <para>A backup from a newer iOS is refused. A restore of selected
    /// categories additionally needs both versions to share the same major
    /// version, because only a full restore lets iOS update the old
    /// data.</para>
    /// </summary>
    /// <remarks>
    /// Null means no problem was found. Versions that cannot both be read
    /// produce a warning.
    /// </remarks>
    public static RestoreCheck? CheckVersions(string? sourceVersion, string? targetVersion, RestoreMode mode)
    {
        // Either version failing to parse ends the check here. An unreadable source means the
        // target is not parsed at all.
        if (!TryParse(sourceVersion, out var source) || !TryParse(targetVersion, out var target))
        {
            // Unreadable versions only warn and never block. A null version is shown as "unknown"
            // in the message.
            return new RestoreCheck(
                "ios_version_unknown",
                RestoreCheckSeverity.StrongWarning,
                "iOS versions could not both be read",
                $"The backup says iOS {sourceVersion ?? "unknown"}; the iPhone says iOS {targetVersion ?? "unknown"}. "
                + "If the backup is from a newer iOS, the iPhone will refuse before anything changes.");
        }

        // System.Version compares component by component, and an unset build counts as lower. So
        // "18.0" is less than "18.0.1", and that backup is refused on that iPhone.
        if (source > target)
        {
            return new RestoreCheck(
                "ios_newer_than_target",
                RestoreCheckSeverity.Blocker,
                "This backup is from a newer iOS than the iPhone",
                $"The backup was made on iOS {sourceVersion}; the iPhone runs iOS {targetVersion}. iOS cannot restore "
                + "a backup from a newer version. Update the iPhone in Settings → General → Software Update, then try "
                + "again.");
        }

        // This runs only after the newer-iOS check, so here the source is never newer than the
        // target. A 17.6 backup onto an 18.1 iPhone is blocked when selecting categories but
        // passes a full restore.
        if (mode == RestoreMode.SelectedCategories && source.Major != target.Major)
        {
            return new RestoreCheck(
                "ios_major_selective",
                RestoreCheckSeverity.Blocker,
                "Choosing categories needs a backup from the same iOS version",
                $"The backup was made on iOS {sourceVersion} and the iPhone runs iOS {targetVersion}. A full restore "
                + "lets iOS update the old data; restoring only some categories skips that step, and Valdetec has not "
                + "proven it safe across iOS versions. Restore Everything, or choose a backup made on iOS "
                + $"{target.Major.ToString(System.Globalization.CultureInfo.InvariantCulture)}.");
        }

        // Null means no problem was found: versions are readable, the backup is not newer, and the
        // majors agree whenever categories are selected.
        return null;
    }

    /// <summary>
    /// Whether <paramref name="typed"/> is this iPhone's name, compared without
    /// fooling the user on a detail they cannot see.
    ///
    /// <para>Software keyboards quietly turn a straight apostrophe into a
    /// curly one (and back), so an exact ordinal comparison would tell a user
    /// their correct name is wrong. Surrounding whitespace is ignored, curly
    /// quotes and the modifier apostrophe are folded to straight ones and a
    /// non-breaking space to a plain space; a different name still does not
    /// match.</para>
    /// </summary>
    public static bool ConfirmationMatches(string? typed, string deviceName)
    {
        // A null device name throws, while a null typed name simply does not match.
        System.ArgumentNullException.ThrowIfNull(deviceName);
        return typed is not null
            && string.Equals(NormalizeForConfirmation(typed), NormalizeForConfirmation(deviceName), System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Trim already strips non-breaking spaces at the ends, because they count as whitespace. The
    /// replacement only affects ones inside the name. Case is not folded, so "iphone" does not
    /// match "iPhone".
    /// </summary>
    static string NormalizeForConfirmation(string value) => value.Trim()
        .Replace('\u2019', '\'').Replace('\u2018', '\'').Replace('\u02BC', '\'')
        .Replace('\u201C', '"').Replace('\u201D', '"')
        .Replace('\u00A0', ' ');

    static bool TryParse(string? value, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out System.Version? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // "18" has no minor component; System.Version requires major.minor.
        var trimmed = value.Trim();
        // A bare major such as "18" becomes "18.0". "18.1" is left unchanged.
        if (!trimmed.Contains('.'))
        {
            trimmed += ".0";
        }

        // Anything other than two to four dot-separated numbers fails, for example "18 beta". The
        // caller reports a failure as an unreadable version.
        return System.Version.TryParse(trimmed, out version);
    }
}
