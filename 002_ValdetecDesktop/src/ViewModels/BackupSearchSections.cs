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
        BackupSearchSection.CallHistory => CategoryId.CallHistory,
        BackupSearchSection.Voicemails => CategoryId.Voicemails,
        BackupSearchSection.Notes => CategoryId.Notes,
        BackupSearchSection.VoiceMemos => CategoryId.VoiceMemos,
        BackupSearchSection.Calendar => CategoryId.Calendar,
        BackupSearchSection.Safari => CategoryId.Safari,
        BackupSearchSection.RecentlyDeleted => CategoryId.RecentlyDeleted,
        BackupSearchSection.Health => CategoryId.Health,
        BackupSearchSection.Other => CategoryId.Other,
        BackupSearchSection.MediaMetadata => CategoryId.MediaMetadata,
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
        BackupSearchSection.OtherMessages => "Messengers",
        BackupSearchSection.InstalledApps => "Apps",
        BackupSearchSection.BackupFiles => "File System",
        _ => Category(section) is { } category
            ? Icons.CategoryTitle(category)
            : section.ToString(),
    };

    /// <summary>Plural noun naming what a section's results are.</summary>
    public static string Noun(BackupSearchSection section) => section switch
    {
        BackupSearchSection.Messages => "messages and conversations",
        BackupSearchSection.OtherMessages => "other apps' messages",
        BackupSearchSection.Contacts => "contacts",
        BackupSearchSection.CallHistory => "calls",
        BackupSearchSection.Voicemails => "voicemails",
        BackupSearchSection.Notes => "notes",
        BackupSearchSection.VoiceMemos => "voice memos",
        BackupSearchSection.Calendar => "calendar events",
        BackupSearchSection.Safari =>
            "bookmarks and browsing history",
        BackupSearchSection.RecentlyDeleted => "deleted items",
        BackupSearchSection.Health => "Health records",
        BackupSearchSection.Other => "every other kind of data",
        BackupSearchSection.MediaMetadata => "photo and video file names",
        BackupSearchSection.InstalledApps => "apps",
        BackupSearchSection.BackupFiles => "file and folder names",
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
        BackupSearchSection.OtherMessages => Icons.Messengers,
        BackupSearchSection.InstalledApps => Icons.Apps,
        BackupSearchSection.BackupFiles => Icons.FileSystem,
        _ => Category(section) is { } category
            ? Icons.ForCategory(category)
            : Symbol.Document,
    };

    /// <summary>Colour for a section, taken from the category palette.</summary>
    public static CategoryTint Tint(BackupSearchSection section) => section switch
    {
        BackupSearchSection.OtherMessages => CategoryPalette.ForPage(Icons.Messengers),
        BackupSearchSection.InstalledApps => CategoryPalette.ForPage(Icons.Apps),
        BackupSearchSection.BackupFiles => CategoryPalette.ForPage(Icons.FileSystem),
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
        BackupSearchSection.InstalledApps => 0,
        BackupSearchSection.Contacts => 1,
        BackupSearchSection.CallHistory => 2,
        BackupSearchSection.Voicemails => 3,
        BackupSearchSection.Notes => 4,
        BackupSearchSection.VoiceMemos => 5,
        BackupSearchSection.Calendar => 6,
        BackupSearchSection.RecentlyDeleted => 7,
        BackupSearchSection.Safari => 8,
        BackupSearchSection.BackupFiles => 9,
        BackupSearchSection.Messages => 10,
        BackupSearchSection.Health => 11,
        BackupSearchSection.MediaMetadata => 12,
        BackupSearchSection.OtherMessages => 13,
        _ => 14,
    };

    /// <summary>True when a text search can be run against the section's own
    /// page — everything except the Other and media metadata sections.</summary>
    public static bool PageSearches(BackupSearchSection section) =>
        section is not (BackupSearchSection.Other or BackupSearchSection.MediaMetadata);
}
