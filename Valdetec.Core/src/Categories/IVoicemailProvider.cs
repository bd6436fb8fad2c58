/*
 * Describes one voicemail as an immutable record whose computed properties choose its list and
 * audio path, and declares the provider contract, where transcripts default to an empty
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valdetec.Core.Categories;

public sealed record VoicemailRecord(
    long Id,
    DateTimeOffset? When,
    string From,
    double DurationSeconds,
    bool IsDeleted,
    bool AudioInBackup,
    bool IsSpam = false,
    string? AudioRelativePath = null,
    string? TranscriptRelativePath = null,
    DateTimeOffset? ExpiresAt = null,
    bool IsUnread = false)
{
    public const string Domain = "HomeDomain";
    public const long LineIdOffset = 0x10000000000;

    /// <summary>
    /// Deletion wins over spam: a record with IsDeleted and IsSpam both true lands in Deleted.
    /// </summary>
    public VoicemailList List =>
        IsDeleted ? VoicemailList.Deleted : (IsSpam ? VoicemailList.Spam : VoicemailList.Voicemail);

    /// <summary>
    /// Falls back to a path built from Id with the invariant culture, so Id 42 gives
    /// Library/Voicemail/42.amr whatever the current culture.
    /// </summary>
    public string AudioPath =>
        AudioRelativePath ?? string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"Library/Voicemail/{Id}.amr");
}

public interface IVoicemailProvider : ICategoryProvider
{
    Task<IReadOnlyList<VoicemailRecord>> ListAsync(CancellationToken cancellationToken);
    Task<IReadOnlyDictionary<long, string>> ListTranscriptsAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyDictionary<long, string>>(
            new Dictionary<long, string>());
}
