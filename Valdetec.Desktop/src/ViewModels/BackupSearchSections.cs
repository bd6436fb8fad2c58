using Valdetec.Core.Categories;
using Valdetec.Core.Search;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Shared helpers that describe each <see cref="BackupSearchSection"/>: its
/// system category, title, result noun, icon/tint and sort order, kept in a
/// single place.
/// </summary>
internal static class BackupSearchSections
{
    /// <summary>The system category that backs a section, or null for sections
    /// that aren't per-category tabs (other messengers, installed apps and
    /// file names).</summary>
    public static CategoryId? Category(BackupSearchSection section) => section switch
    {
        BackupSearchSection.Messages => CategoryId.Messages,
        BackupSearchSection.Contacts => CategoryId.Contacts,
        BackupSearchSection.Calls => CategoryId.CallHistory,
        BackupSearchSection.Voicemail => CategoryId.Voicemail,
        BackupSearchSection.Notes => CategoryId.Notes,
        BackupSearchSection.VoiceMemos => CategoryId.VoiceMemos,
        BackupSearchSection.Calendar => CategoryId.Calendar,
        BackupSearchSection.Browsers => CategoryId.Safari,
        BackupSearchSection.Recovered => CategoryId.Recovered,
        BackupSearchSection.Health => CategoryId.Health,
        BackupSearchSection.MoreData => CategoryId.MoreData,
        BackupSearchSection.Photos => CategoryId.Photos,
        _ => null,
    };

    /// <summary>
    /// Title shown for a section. The three sections without a category get fixed titles, and
    /// category-backed sections reuse the category's title, so they read the same as that
    /// category's own tab. Any other section falls back to its enum member name. A new section
    /// added without a category or a case here shows that raw name, such as "OtherMessages" for a
    /// member with that name.
    /// </summary>
    public static string Title(BackupSearchSection section) => section switch
    {
        BackupSearchSection.Messengers => "Messengers",
        BackupSearchSection.Apps => "Apps",
        BackupSearchSection.Files => "File System",
        _ => Category(section) is { } category
            ? Icons.CategoryTitle(category)
            : section.ToString(),
    };

    /// <summary>Plural noun naming what a section's results are.</summary>
    public static string Noun(BackupSearchSection section) => section switch
    {
        BackupSearchSection.Messages => "messages and conversations",
        BackupSearchSection.Messengers => "other apps' messages",
        BackupSearchSection.Contacts => "contacts",
        BackupSearchSection.Calls => "calls",
        BackupSearchSection.Voicemail => "voicemails",
        BackupSearchSection.Notes => "notes",
        BackupSearchSection.VoiceMemos => "voice memos",
        BackupSearchSection.Calendar => "calendar events",
        BackupSearchSection.Browsers =>
            "bookmarks and browsing history",
        BackupSearchSection.Recovered => "deleted items",
        BackupSearchSection.Health => "Health records",
        BackupSearchSection.MoreData => "every other kind of data",
        BackupSearchSection.Photos => "photo and video file names",
        BackupSearchSection.Apps => "apps",
        BackupSearchSection.Files => "file and folder names",
        _ => section.ToString(),
    };

    /// <summary>
    /// Icon for a section. The three sections without a category (other messengers, installed apps
    /// and file names) use their own page icons, and category-backed sections use their category's
    /// icon. Anything else gets Symbol.Document. Tint looks colours up by these same symbols,
    /// including the Symbol.Document fallback. A change here should be mirrored there so a
    /// section's icon and colour stay paired.
    /// </summary>
    public static Symbol Icon(BackupSearchSection section) => section switch
    {
        BackupSearchSection.Messengers => Icons.Messengers,
        BackupSearchSection.Apps => Icons.AppMark,
        BackupSearchSection.Files => Icons.Files,
        _ => Category(section) is { } category
            ? Icons.ForCategory(category)
            : Symbol.Document,
    };

    /// <summary>Colour for a section, taken from the category palette.</summary>
    public static CategoryTint Tint(BackupSearchSection section) => section switch
    {
        BackupSearchSection.Messengers => CategoryPalette.ForPage(Icons.Messengers),
        BackupSearchSection.Apps => CategoryPalette.ForPage(Icons.AppMark),
        BackupSearchSection.Files => CategoryPalette.ForPage(Icons.Files),
        _ => Category(section) is { } category
            ? CategoryPalette.For(category)
            : CategoryPalette.ForPage(Symbol.Document),
    };

    /// <summary>
    /// Display order: installed apps first, then contacts and the other
    /// system tabs, recently deleted, Safari, file names, messages, Health,
    /// media file names and other messengers; anything else last.
    /// </summary>
    public static int StartOrder(BackupSearchSection section) => section switch
    {
        BackupSearchSection.Apps => 0,
        BackupSearchSection.Contacts => 1,
        BackupSearchSection.Calls => 2,
        BackupSearchSection.Voicemail => 3,
        BackupSearchSection.Notes => 4,
        BackupSearchSection.VoiceMemos => 5,
        BackupSearchSection.Calendar => 6,
        BackupSearchSection.Recovered => 7,
        BackupSearchSection.Browsers => 8,
        BackupSearchSection.Files => 9,
        BackupSearchSection.Messages => 10,
        BackupSearchSection.Health => 11,
        BackupSearchSection.Photos => 12,
        BackupSearchSection.Messengers => 13,
        _ => 14,
    };

    /// <summary>True when a text search can be run against the section's own
    /// page — everything except the Other and media metadata sections.</summary>
    public static bool PageSearches(BackupSearchSection section) =>
        section is not (BackupSearchSection.MoreData or BackupSearchSection.Photos);
}
