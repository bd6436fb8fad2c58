/*
 * Exports several messenger apps from one backup session into a single folder. Each source goes
 * through MessengerPortableExporter into a hidden staging directory under the destination. An app
 * that fails is recorded with a reason in the skipped map, and the run moves on to the next app.
 * After the loop, a manifest and a SHA256SUMS.txt listing are written, and the staging directory
 * is moved to a unique folder named from the title. Any exception, including cancellation, deletes
 * the staging directory before it is rethrown.
 */
using Valdetec.Core.Messaging;
using Valdetec.Core.Sessions;
using Serilog;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Valdetec.Desktop.Services;

public sealed record MessengerLibraryExportSource(IMessengerAdapter Adapter, AppExperienceProfile Profile);

/// <summary>
/// SkippedApps maps each app that produced nothing to a reason phrased for the user.
/// </summary>
public sealed record MessengerLibraryExportResult(
    string Path, int AppCount, int ConversationCount, long EventCount, int AttachmentCount,
    IReadOnlyDictionary<MessengerAppId, string> SkippedApps);

public static class MessengerLibraryExporter
{
    public static async Task<MessengerLibraryExportResult> ExportAsync(
        BackupSession session, IReadOnlyList<MessengerLibraryExportSource> sources,
        string destinationFolder, string title, CancellationToken cancellationToken,
        ExportDateRange? dates = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFolder);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);

        var root = Path.GetFullPath(destinationFolder);
        Directory.CreateDirectory(root);
        // The staging name starts with a dot and carries a 32-hex-digit GUID, so separate runs
        // stage in separate folders inside the destination.
        var stage = Path.Combine(root, ".valdetec-export-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture));
        // Only the path is chosen here; the folder itself appears through the Move at the end.
        var final = UniqueDirectory(root, SafeName(title));
        Directory.CreateDirectory(stage);

        var appCount = 0; var conversations = 0; long events = 0; var attachments = 0;
        var skipped = new Dictionary<MessengerAppId, string>();
        var apps = new List<object>();
        // Holds only the most recent unexpected error, which is rethrown if no app succeeded.
        Exception? lastFailure = null;

        try
        {
            foreach (var source in sources)
            {
                // Cancellation is checked between sources as well as inside each export.
                cancellationToken.ThrowIfCancellationRequested();
                MessengerBatchExportResult result;
                try
                {
                    result = await MessengerPortableExporter
                        .ExportAllConversationsAsync(session, source.Adapter, source.Profile, stage, cancellationToken, dates)
                        .ConfigureAwait(false);
                }
                catch (ExportDateRangeEmptyException ex)
                {
                    // Empty-date-range and unavailable-content errors already carry a user-facing
                    // message, which becomes the skip reason without logging.
                    skipped[source.Adapter.App] = ex.Message;
                    continue;
                }
                catch (MessengerContentUnavailableException ex)
                {
                    skipped[source.Adapter.App] = ex.Message;
                    continue;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Warning(ex, "Exporting {App} for the messenger library failed.", source.Adapter.App);
                    skipped[source.Adapter.App] = "Valdetec couldn't read this app's messages from the backup.";
                    lastFailure = ex;
                    continue;
                }
                appCount++;
                conversations += result.ConversationCount;
                events += result.EventCount;
                attachments += result.AttachmentCount;
                // Records only the per-app folder name, because all folders sit under the staging
                // root that becomes the final folder.
                apps.Add(new { app = source.Adapter.App.ToString(), folder = Path.GetFileName(result.Path),
                    result.ConversationCount, result.EventCount, result.AttachmentCount,
                    result.MissingMediaCount });
            }

            if (appCount == 0)
            {
                // With nothing exported, the last unexpected failure is rethrown first; otherwise
                // a date filter gives the empty-range error, and anything else gives the generic
                // error.
                if (lastFailure is not null) throw lastFailure;
                if (dates is not null) throw new ExportDateRangeEmptyException(
                    "Nothing in these messages is from the chosen dates.");
                throw new InvalidOperationException("No selected messenger has locally stored structured conversations to export.");
            }

            var manifestPath = Path.Combine(stage, "manifest.json");
            // CreateNew makes the write fail if a manifest already exists in the staging
            // directory.
            await using (var stream = new FileStream(manifestPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
                await JsonSerializer.SerializeAsync(stream, new
                {
                    format = "Valdetec messenger library export v1",
                    exportedAtUtc = DateTimeOffset.UtcNow,
                    scope = sources.Count == 1 ? "whole app" : "all structured messengers",
                    dates = dates?.Manifest,
                    timeZone = TimeZoneInfo.Local.Id,
                    appCount, conversationCount = conversations, eventCount = events,
                    attachmentCount = attachments, apps,
                    skippedApps = skipped.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value, StringComparer.Ordinal),
                    boundary = "Local backup data only; source backup was read, never changed."
                }, cancellationToken: cancellationToken).ConfigureAwait(false);
            // The checksums come after the manifest so that the manifest itself is listed.
            await WriteChecksumsAsync(stage, cancellationToken).ConfigureAwait(false);
            // This is the last cancellation check, so a run cancelled up to this point never
            // produces the final folder.
            cancellationToken.ThrowIfCancellationRequested();
            Directory.Move(stage, final);
            return new MessengerLibraryExportResult(final, appCount, conversations, events, attachments, skipped);
        }
        catch
        {
            // The bare catch cleans up on every failure path, and throw keeps the original
            // exception and stack.
            if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true);
            throw;
        }
    }

    private static async Task WriteChecksumsAsync(string root, CancellationToken cancellationToken)
    {
        var destination = Path.Combine(root, "SHA256SUMS.txt");
        await using var writer = new StreamWriter(destination, append: false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        // All files under the root are hashed except the sums file, which is still being written.
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                     .Where(file => !string.Equals(file, destination, StringComparison.OrdinalIgnoreCase)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            await using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.Asynchronous);
            var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            var relative = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
            // Each line is the lower-case hex hash, two spaces and a path relative to the root
            // with forward slashes, for example "ab12…  WhatsApp/manifest.json".
            await writer.WriteLineAsync(Convert.ToHexStringLower(hash) + "  " + relative).ConfigureAwait(false);
        }
    }

    private static string UniqueDirectory(string parent, string baseName)
    {
        var candidate = Path.Combine(parent, baseName);
        // If "Chats" exists as a file or folder, the next tries are "Chats (2)", then "Chats (3)",
        // and so on.
        for (var suffix = 2; Directory.Exists(candidate) || File.Exists(candidate); suffix++)
            candidate = Path.Combine(parent, $"{baseName} ({suffix})");
        return candidate;
    }

    private static string SafeName(string value)
    {
        // Keeps at most the first 100 characters, replaces invalid file-name characters and
        // control characters with '_', then trims spaces and trailing dots; for example, "a/b."
        // becomes "a_b".
        var safe = new string(value.Take(100)
            .Select(character => Path.GetInvalidFileNameChars().Contains(character) || char.IsControl(character) ? '_' : character)
            .ToArray()).Trim().TrimEnd('.');
        // A title that becomes empty after this cleanup falls back to a fixed name.
        return safe.Length == 0 ? "messenger export" : safe;
    }
}
