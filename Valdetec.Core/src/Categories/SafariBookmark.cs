namespace Valdetec.Core.Categories;

/// <summary>A row of Safari's Bookmarks.plist (folders flattened) or History.db.</summary>
public sealed record SafariBookmark(
    string Title, string Url, string Folder,
    SafariRecordKind Kind = SafariRecordKind.Bookmark,
    DateTimeOffset? VisitedAt = null, string Browser = "Safari", long VisitCount = 0);
