using System.Security.Cryptography;
using Valdetec.Core.Library;

namespace Valdetec.Infrastructure.Library;

/// <summary>
/// The library's files, each kept once under its SHA-256: objects/ab/abcdef…. A file is written
/// under a temporary name and moved into place, so a name in the store is always whole.
/// </summary>
public sealed class ContentAddressedObjectStore : IObjectStore
{
    private readonly string _root;

    public ContentAddressedObjectStore(string root)
    {
        ArgumentException.ThrowIfNullOrEmpty(root);
        _root = Path.GetFullPath(root);
    }

    /// <summary>
    /// Reads the stream once, from its current position to the end, hashing and writing each block
    /// together. The content therefore need not be seekable.
    /// </summary>
    public async Task<StoredObject> PutAsync(Stream content, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);
        var incoming = Path.Combine(_root, "incoming");
        Directory.CreateDirectory(incoming);
        // A fresh GUID name, together with CreateNew below, keeps two concurrent puts from writing
        // the same part file.
        var temporary = Path.Combine(incoming, Guid.NewGuid().ToString("N") + ".part");
        string sha256;
        long length = 0;
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous))
            {
                var buffer = new byte[1 << 20];
                int read;
                while ((read = await content.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    length += read;
                }
            }

            sha256 = Convert.ToHexStringLower(hash.GetHashAndReset());
            var final = PathFor(sha256);
            // Existing content is recognised by hash and length. The new copy is then dropped and
            // the stored file is left as it is.
            if (File.Exists(final) && new FileInfo(final).Length == length)
            {
                File.Delete(temporary);
                return new StoredObject(sha256, length, final, AlreadyExisted: true);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(final)!);
            // overwrite replaces a file of the same name whose length differed.
            File.Move(temporary, final, overwrite: true);
            return new StoredObject(sha256, length, final, AlreadyExisted: false);
        }
        catch
        {
            try
            {
                File.Delete(temporary);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The incoming folder is the store's own; a stray part file there is harmless.
            }

            throw;
        }
    }

    public Task<Stream> OpenReadAsync(string sha256, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = PathFor(sha256);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The library no longer holds this file.", path);
        }

        return Task.FromResult<Stream>(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.Asynchronous | FileOptions.SequentialScan));
    }

    public bool TryGetPhysicalPath(string sha256, out string? path)
    {
        // IsHash is checked first, so a malformed value returns false instead of throwing from
        // PathFor.
        path = IsHash(sha256) ? PathFor(sha256) : null;
        if (path is not null && File.Exists(path))
        {
            return true;
        }

        path = null;
        return false;
    }

    public Task DeleteIfExistsAsync(string sha256, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        File.Delete(PathFor(sha256));
        return Task.CompletedTask;
    }

    private string PathFor(string sha256)
    {
        if (!IsHash(sha256))
        {
            throw new ArgumentException("Not a SHA-256 in lower-case hex.", nameof(sha256));
        }

        // Two-character fan-out: a hash starting "3f" lands in _root/3f/<hash>.
        return Path.Combine(_root, sha256[..2], sha256);
    }

    /// <summary>
    /// Only 64 lower-case hex characters pass. An upper-case hash is rejected.
    /// </summary>
    private static bool IsHash(string? sha256) => sha256 is { Length: 64 } && sha256.All(char.IsAsciiHexDigitLower);
}
