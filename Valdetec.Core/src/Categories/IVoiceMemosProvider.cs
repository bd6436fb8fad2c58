/*
 * Describes one voice memo as an immutable record and declares the provider contract for listing
 * memos, folders and transcripts; the folder and transcript methods have default bodies returning
 * empty collections, so a provider that overrides neither reports none.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valdetec.Core.Categories;

/// <summary>
/// Trailing parameters have defaults, so callers may leave out folder, favorite and deletion data.
/// </summary>
public sealed record VoiceMemoRecord(
    long Id,
    DateTimeOffset? RecordedAt,
    string Title,
    double DurationSeconds,
    string UniqueIdentifier,
    string AudioDomain,
    string AudioRelativePath,
    bool AudioInBackup,
    bool IsEvicted,
    string? Folder = null,
    bool IsFavorite = false,
    bool IsDeleted = false,
    DateTimeOffset? DeletedAt = null);

public interface IVoiceMemosProvider : ICategoryProvider
{
    Task<IReadOnlyList<VoiceMemoRecord>> ListAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<string>> ListFoldersAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<string>>([]);
    Task<IReadOnlyDictionary<long, string>> ListTranscriptsAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyDictionary<long, string>>(
            new Dictionary<long, string>());
}
