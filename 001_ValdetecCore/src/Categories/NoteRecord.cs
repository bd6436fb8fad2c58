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
    /// <summary>
    /// Any recovery state other than MissingOrMetadataOnly counts as recovered body content.
    /// </summary>
    public bool HasRichBody => BodyRecovery != NoteBodyRecovery.MissingOrMetadataOnly;
}
