using System;

namespace Valdetec.Core.Categories;

public sealed record NoteRecord(
    long Id,
    string Title,
    string Snippet,
    string Folder,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? ModifiedAt,
    bool IsPinned,
    bool IsLocked,
    bool HasChecklist,
    bool IsMarkedForDeletion,
    string Body,
    NoteBodyRecovery BodyRecovery
)
{
    public long? FolderId { get; init; }

    /// <summary>The account the note is kept in, such as "iCloud" or "On My iPhone".</summary>
    public long? AccountId { get; init; }

    public string? Account { get; init; }

    /// <summary>Shared with other people through iCloud.</summary>
    public bool IsShared { get; init; }

    /// <summary>
    /// Any recovery state other than MissingOrMetadataOnly counts as recovered body content.
    /// </summary>
    public bool HasRichBody => BodyRecovery != NoteBodyRecovery.MissingOrMetadataOnly;
}
