/*
 * Helpers for restoring from a backup's Manifest.db. They unlock the manifest key with a password,
 * write a plaintext scratch copy (decrypted, or copied byte for byte), and list the files each
 * selected category covers from that copy. They also compare two listings and hash, measure and
 * delete scratch trees. A key from TryUnlockManifestKeyAsync lets CopyPlaintextAsync decrypt, and
 * ListScopedFilesAsync reads the plaintext file that CopyPlaintextAsync writes.
 */
using Valdetec.Core.Backups;
using Valdetec.Core.Categories;
using Valdetec.Core.Keybag;
using Valdetec.Core.Library;
using Valdetec.Core.Manifest;
using Valdetec.Infrastructure.Crypto;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;

namespace Valdetec.Infrastructure.Library;

internal static class RestoreManifestTools
{
    /// <summary>
    /// Throws when the header lacks a keybag or manifest key. Returns null for an empty password, a
    /// failed unlock or a failed unwrap. Otherwise it returns a new 32-byte key that the caller
    /// then owns.
    /// </summary>
    public static async Task<byte[]?> TryUnlockManifestKeyAsync(ManifestHeader header,
        ReadOnlyMemory<char> password,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(header);
        if (!header.HasKeybag || !header.HasManifestKey)
        {
            throw new InvalidDataException("The encrypted backup is missing its keybag or manifest key.");
        }
        if (password.IsEmpty)
        {
            return null;
        }
        // Unlocking the keybag is CPU-bound, so it runs on the thread pool
        // instead of blocking the caller.
        byte[] passwordBytes = GC.AllocateUninitializedArray<byte>(
            System.Text.Encoding.UTF8.GetByteCount(password.Span), pinned: false);
        // The buffer is sized exactly by GetByteCount, so the UTF-8 encoding fills it completely.
        System.Text.Encoding.UTF8.GetBytes(password.Span, passwordBytes);
        try
        {
            // The token passed to Task.Run only stops the work from starting; an unlock already
            // running is not interrupted by it.
            UnlockResult unlocked = await Task.Run(() => KeybagUnlocker.Unlock(
                    Valdetec.Core.Keybag.Keybag.Parse(header.Keybag), passwordBytes),
                cancellationToken).ConfigureAwait(false);
            // Any unlock result other than Success yields null rather than an exception.
            if (unlocked is not UnlockResult.Success success)
            {
                return null;
            }
            using UnlockedKeybag keys = success.Keys;
            byte[] manifestKey = new byte[32];
            if (!keys.TryUnwrapItemKey(header.ManifestKeyBlob.Span,
                manifestKey, out _, out _))
            {
                // On an unwrap failure the buffer is zeroed before returning, so no partial key
                // bytes are left in memory.
                CryptographicOperations.ZeroMemory(manifestKey);
                return null;
            }
            return manifestKey;
        }
        finally
        {
            // The finally block wipes the password bytes on every path, including exceptions from
            // parsing or unlocking.
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }

    /// <summary>
    /// Creates a private plaintext scratch Manifest. The backup package, including
    /// its original encrypted Manifest.db, is never modified.
    /// </summary>
    public static async Task CopyPlaintextAsync(Stream manifest,
        byte[]? manifestKey,
        string destination,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The destination's parent directory is created first, because both the decryptor and the
        // FileStream write straight to that path.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        if (manifestKey is not null)
        {
            await ManifestDecryptor.DecryptAsync(manifest, manifestKey, destination,
                "Manifest.db", null, cancellationToken).ConfigureAwait(false);
            return;
        }

        // FileMode.CreateNew makes the copy throw if the destination already exists, rather than
        // overwriting it.
        await using var output = new FileStream(destination, FileMode.CreateNew,
            FileAccess.Write, FileShare.None, 1024 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        await manifest.CopyToAsync(output, 1024 * 1024, cancellationToken).ConfigureAwait(false);
    }

    public static async Task<IReadOnlyList<RestoreScopedFile>> ListScopedFilesAsync(
        string plaintextManifest,
        IEnumerable<CategoryId> categories,
        CancellationToken cancellationToken)
    {
        // The connection is read-only, with a private cache and no pooling, so no pooled handle
        // stays on the scratch file after disposal.
        var builder = new SqliteConnectionStringBuilder { DataSource = plaintextManifest,
            Mode = SqliteOpenMode.ReadOnly, Cache = SqliteCacheMode.Private,
            Pooling = false };
        await using var connection = new SqliteConnection(builder.ConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        var files = new List<RestoreScopedFile>();
        // Duplicate categories are removed and the rest sorted, so each category is queried once
        // in a stable order. A file inside overlapping scopes is still listed once per matching
        // scope.
        foreach (CategoryId category in categories.Distinct().Order())
        {
            foreach (var scope in SelectiveRestorePolicy.ScopesFor(category))
            {
                await using var command = connection.CreateCommand();
                command.Parameters.AddWithValue("$domain", scope.Domain);
                // A scope with no prefix matches the whole domain. The domain match is
                // case-insensitive through COLLATE NOCASE.
                if (scope.Prefix is null)
                {
                    command.CommandText = """
                        SELECT domain, relativePath, file FROM Files WHERE flags = 1 AND domain = $domain COLLATE NOCASE;
                        """;
                }
                else
                {
                    // The range selects everything below the prefix without LIKE wildcards. For
                    // prefix "a/b", it matches "a/b" itself and any path from "a/b/" up to "a/b/"
                    // followed by U+10FFFF, but not "a/bc".
                    string children = scope.Prefix + "/";
                    command.CommandText = """
                        SELECT domain, relativePath, file FROM Files
                        WHERE flags = 1
                          AND domain = $domain COLLATE NOCASE
                          AND (relativePath = $prefix OR (relativePath >= $children AND relativePath < $upper));
                        """;
                    command.Parameters.AddWithValue("$prefix", scope.Prefix);
                    command.Parameters.AddWithValue("$children", children);
                    // U+10FFFF is the highest code point, so its string sorts above any real
                    // character that could follow the slash.
                    command.Parameters.AddWithValue("$upper", children + char.ConvertFromUtf32(0x10FFFF));
                }
                await using var reader = await command.ExecuteReaderAsync(cancellationToken)
                    .ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    long size = 0;
                    // A row with a null file record keeps size 0.
                    if (!reader.IsDBNull(2))
                    {
                        byte[] record = (byte[])reader.GetValue(2);
                        try
                        {
                            // Negative sizes are clamped to 0. Parse errors of the three listed
                            // kinds also give 0, while any other exception propagates.
                            size = Math.Max(0,
                            MbFileRecordReader.Read(record, null).Size);
                        }
                        catch (Exception ex) when (ex is InvalidDataException or
                                                   FormatException or ArgumentException)
                        {
                            size = 0;
                        }
                    }
                    files.Add(new RestoreScopedFile(category,
                        reader.GetString(0), reader.GetString(1), size));
                }
            }
        }
        return files;
    }

    public static IReadOnlyList<RestoreScopedFile> Leftovers(
        IReadOnlyList<RestoreScopedFile> target,
        IReadOnlyList<RestoreScopedFile> source)
    {
        // Keeps the target files whose domain and path do not appear in the source, in target
        // order and with duplicates kept. For example, target ("HomeDomain", "a/x") against source
        // ("homedomain", "a/x") is not a leftover, but ("HomeDomain", "A/x") is.
        var present = source.Select(file => Key(file.Domain, file.RelativePath)).ToHashSet(StringComparer.Ordinal);
        var leftovers = new List<RestoreScopedFile>();
        leftovers.AddRange(target.Where(file => !present.Contains(Key(file.Domain, file.RelativePath))));
        return new ReadOnlyListView<RestoreScopedFile>(leftovers);
    }

    private static string Key(string domain, string relativePath)
    {
        // The domain is upper-cased to match the case-insensitive domain query, while the path
        // stays case-sensitive. The newline keeps "ab"+"c" distinct from "a"+"bc".
        return domain.ToUpperInvariant() + "\n" + relativePath;
    }

    public static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 1024 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        // The result is 64 lowercase hex characters.
        return Convert.ToHexStringLower(hash);
    }

    public static (long Bytes, long Count) Measure(string root,
        CancellationToken cancellationToken)
    {
        long bytes = 0;
        long count = 0;
        // Reparse points are skipped, so linked trees are neither followed nor counted. With
        // IgnoreInaccessible false, an unreadable entry throws instead of being skipped.
        var enumeration = new EnumerationOptions { RecurseSubdirectories = true,
            IgnoreInaccessible = false, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (string file in Directory.EnumerateFiles(root, "*", enumeration))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The checked addition throws OverflowException instead of wrapping once the total
            // passes long.MaxValue.
            bytes = checked(bytes + new FileInfo(file).Length);
            count++;
        }
        return (bytes, count);
    }

    /// <summary>
    /// A missing root is a no-op. Otherwise it tries up to five times, sleeping 20, 40, 60, 80 and
    /// 100 ms after each IO or access failure, and returns without throwing if every attempt fails.
    /// </summary>
    public static void DeleteScratch(string root)
    {
        if (!Directory.Exists(root))
        {
            return;
        }
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    // The read-only attribute is cleared first because Directory.Delete fails on
                    // read-only files on Windows.
                    File.SetAttributes(file,
                        File.GetAttributes(file) & ~FileAttributes.ReadOnly);
                }
                Directory.Delete(root, true);
                return;
            }
            catch (Exception error) when (error is IOException
                                          or UnauthorizedAccessException)
            {
                Thread.Sleep(20 * (attempt + 1));
            }
        }
    }
}

/// <summary>
/// Size is 0 when the manifest record is null or could not be parsed.
/// </summary>
internal sealed record RestoreScopedFile(CategoryId Category, string Domain, string RelativePath, long Size);
