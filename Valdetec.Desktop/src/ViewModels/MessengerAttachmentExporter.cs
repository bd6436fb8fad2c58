using Valdetec.Core.Messaging;
using Valdetec.Core.Sessions;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Saves one messenger attachment exactly as the backup holds it: the adapter serves its bytes where it can,
/// otherwise they are read from the file the media points at in the backup.
/// </summary>
internal static class MessengerAttachmentExporter
{
    /// <summary>Where the attachment's bytes are, and the file name to suggest for them.</summary>
    /// <exception cref="InvalidOperationException">The backup holds no bytes for the attachment; the message says why.</exception>
    public static async Task<(MessengerMedia Media, string SuggestedName)> ResolveAsync(
        IMessengerAdapter adapter, MessageAttachmentContent attachment, CancellationToken cancellationToken)
    {
        if (attachment.MediaId is not { Length: > 0 } mediaId)
        {
            throw new InvalidOperationException("This attachment has no file in this backup.");
        }

        var media = await adapter.ResolveMediaAsync(mediaId, cancellationToken).ConfigureAwait(false);
        if (media.State is MessengerMediaState.Missing or MessengerMediaState.Evicted or MessengerMediaState.InvalidReference)
        {
            throw new InvalidOperationException(media.Explanation ?? "This attachment isn't in this backup.");
        }

        var stored = media.FileName ?? (media.RelativePath is { } path ? Path.GetFileName(path) : null) ?? mediaId;
        return (media, SaveFileRequest.RecordedName(attachment.FileName, stored));
    }

    /// <summary>Copies the attachment's bytes to <paramref name="destination"/> through a fresh file.</summary>
    public static async Task SaveAsync(
        BackupSession session, IMessengerAdapter adapter, MessengerMedia media, string destination, CancellationToken cancellationToken)
    {
        await using var source = await adapter.OpenMediaAsync(media.MediaId, cancellationToken).ConfigureAwait(false)
            ?? await OpenFromBackupAsync(session, media, cancellationToken).ConfigureAwait(false);
        await SaveAs.WriteAsync(destination, async fresh =>
        {
            await using var target = File.Create(fresh);
            await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    private static async Task<Stream> OpenFromBackupAsync(BackupSession session, MessengerMedia media, CancellationToken cancellationToken)
    {
        if (media.Domain is null || media.RelativePath is null)
        {
            throw new InvalidOperationException("This attachment's file isn't in this backup.");
        }

        var entry = await session.Catalog.FindAsync(media.Domain, media.RelativePath, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("This attachment's file isn't in this backup.");
        return await session.Files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
    }
}
