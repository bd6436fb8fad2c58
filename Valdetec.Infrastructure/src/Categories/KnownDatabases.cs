/*
 * Holds a fixed catalog of KnownDatabase records, each pairing a category with the backup domain
 * and relative path of one database, plus a description. Each property is get-only with an
 * initializer, so it returns the same instance on every read. Several categories have more than
 * one entry (Contacts two, Browsing three, Notes two, Voice Memos three, Health two), so a
 * category maps to a set of databases, not one.
 */
namespace Valdetec.Infrastructure.Categories
{
    using Valdetec.Core.Categories;

    /// <summary>
    /// The iPhone backup databases this app knows, with the domains and paths iOS files
    /// them under.
    /// </summary>
    public static class KnownDatabases
    {
        // AddressBook.sqlitedb is the contacts database; the pictures live next door.
        public static KnownDatabase Contacts { get; } = new KnownDatabase(CategoryId.Contacts, "HomeDomain", "Library/AddressBook/AddressBook.sqlitedb", "address book");

        /// <summary>
        /// Shares CategoryId.Contacts with Contacts but has a different path, so FileName is
        /// "AddressBookImages.sqlitedb".
        /// </summary>
        public static KnownDatabase ContactImages { get; } = new KnownDatabase(CategoryId.Contacts, "HomeDomain", "Library/AddressBook/AddressBookImages.sqlitedb", "contact pictures");

        public static KnownDatabase Messages { get; } = new KnownDatabase(CategoryId.Messages, "HomeDomain", "Library/SMS/sms.db", "message history");

        /// <summary>
        /// FileName takes the last path segment whatever the extension, giving
        /// "CallHistory.storedata" here.
        /// </summary>
        public static KnownDatabase CallHistory { get; } = new KnownDatabase(CategoryId.CallHistory, "HomeDomain", "Library/CallHistoryDB/CallHistory.storedata", "call history");

        public static KnownDatabase Voicemail { get; } = new KnownDatabase(CategoryId.Voicemail, "HomeDomain", "Library/Voicemail/voicemail.db", "voicemail list");

        /// <summary>
        /// The only entry filed under CameraRollDomain.
        /// </summary>
        public static KnownDatabase Photos { get; } = new KnownDatabase(CategoryId.Photos, "CameraRollDomain", "Media/PhotoData/Photos.sqlite", "photo library");

        public static KnownDatabase Calendar { get; } = new KnownDatabase(CategoryId.Calendar, "HomeDomain", "Library/Calendar/Calendar.sqlitedb", "calendar");

        /// <summary>
        /// Same Browsing category as the two Safari history entries.
        /// </summary>
        public static KnownDatabase SafariBookmarks { get; } = new KnownDatabase(CategoryId.Browsing, "HomeDomain", "Library/Safari/Bookmarks.db", "Safari bookmarks");

        /// <summary>
        /// Same RelativePath and Description as SafariHistoryInAppContainer; only Domain differs,
        /// so both Domain and RelativePath are needed to tell the two apart.
        /// </summary>
        public static KnownDatabase SafariHistory { get; } = new KnownDatabase(CategoryId.Browsing, "HomeDomain", "Library/Safari/History.db", "Safari history");

        // The same History.db can also sit under the Safari app container.
        public static KnownDatabase SafariHistoryInAppContainer { get; } = new KnownDatabase(CategoryId.Browsing, "AppDomain-com.apple.mobilesafari", "Library/Safari/History.db", "Safari history");

        /// <summary>
        /// RelativePath has no folder, so FileName is the whole path, "NoteStore.sqlite".
        /// </summary>
        public static KnownDatabase Notes { get; } = new KnownDatabase(CategoryId.Notes, "AppDomainGroup-group.com.apple.notes", "NoteStore.sqlite", "Apple Notes store");

        public static KnownDatabase NotesLegacy { get; } = new KnownDatabase(CategoryId.Notes, "HomeDomain", "Library/Notes/notes.sqlite", "legacy Notes store");

        /// <summary>
        /// FileName "CloudRecordings.db" matches VoiceMemosInMedia, so a file name alone does not
        /// identify one entry.
        /// </summary>
        public static KnownDatabase VoiceMemos { get; } = new KnownDatabase(CategoryId.VoiceMemos, "AppDomainGroup-group.com.apple.VoiceMemos.shared", "Recordings/CloudRecordings.db", "Voice Memos library");

        // The same index can also sit in the Media domain.
        public static KnownDatabase VoiceMemosInMedia { get; } = new KnownDatabase(CategoryId.VoiceMemos, "MediaDomain", "Media/Recordings/CloudRecordings.db", "Voice Memos library");

        /// <summary>
        /// Same MediaDomain as VoiceMemosInMedia but a different path and file name,
        /// "Recordings.db".
        /// </summary>
        public static KnownDatabase VoiceMemosLegacy { get; } = new KnownDatabase(CategoryId.VoiceMemos, "MediaDomain", "Media/Recordings/Recordings.db", "legacy Voice Memos library");

        /// <summary>The Health records store.</summary>
        public static KnownDatabase HealthRecords { get; } = new KnownDatabase(CategoryId.Health, "HealthDomain", "Health/healthdb_secure.sqlite", "Health records");

        /// <summary>The Health sources store.</summary>
        public static KnownDatabase HealthSources { get; } = new KnownDatabase(CategoryId.Health, "HealthDomain", "Health/healthdb.sqlite", "Health sources");
    }
}
