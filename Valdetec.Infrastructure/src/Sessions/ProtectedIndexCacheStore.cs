using System.Security.Cryptography;

namespace Valdetec.Infrastructure.Sessions;

/// <summary>
/// A folder of files kept between sessions, each sealed with AES-GCM under a key the caller
/// holds, so what an encrypted backup revealed is never kept in the clear.
/// </summary>
internal sealed class ProtectedIndexCacheStore
{
    private const string Extension = ".kept";
    private const int NonceLength = 12;
    private const int TagLength = 16;

    private readonly string _folder;

    public ProtectedIndexCacheStore(string folder)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        _folder = Path.GetFullPath(folder);
    }

    public bool Exists(string name) => File.Exists(PathFor(name));

    /// <summary>Opens the entry into <paramref name="destination"/>; false when it is absent or does not open with <paramref name="key"/>.</summary>
    public async Task<bool> TryRestoreAsync(string name, ReadOnlyMemory<byte> key, string destination, CancellationToken cancellationToken)
    {
        var path = PathFor(name);
        if (!File.Exists(path))
        {
            return false;
        }

        var sealedBytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        if (sealedBytes.Length < NonceLength + TagLength)
        {
            Remove(name);
            return false;
        }

        var plain = new byte[sealedBytes.Length - NonceLength - TagLength];
        try
        {
            using var aes = new AesGcm(key.Span, TagLength);
            aes.Decrypt(sealedBytes.AsSpan(0, NonceLength), sealedBytes.AsSpan(NonceLength + TagLength), sealedBytes.AsSpan(NonceLength, TagLength), plain);
        }
        catch (AuthenticationTagMismatchException)
        {
            // Another key sealed it, or it was damaged: either way it is of no use.
            Remove(name);
            return false;
        }

        try
        {
            await File.WriteAllBytesAsync(destination, plain, cancellationToken).ConfigureAwait(false);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            return true;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>Starts keeping an entry of <paramref name="length"/> bytes; null when the store's folder can't be made.</summary>
    public Writer? TryBeginWrite(string name, ReadOnlyMemory<byte> key, long length)
    {
        if (length is < 0 or > int.MaxValue - NonceLength - TagLength)
        {
            return null;
        }

        try
        {
            Directory.CreateDirectory(_folder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        return new Writer(PathFor(name), key.ToArray(), (int)length);
    }

    public void Remove(string name)
    {
        try
        {
            File.Delete(PathFor(name));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A locked entry is removed by a later prune.
        }
    }

    /// <summary>Keeps the most recently used entries within both caps and deletes the rest.</summary>
    public void Prune(long maxBytes, int maxEntries)
    {
        if (!Directory.Exists(_folder))
        {
            return;
        }

        long total = 0;
        var kept = 0;
        foreach (var file in new DirectoryInfo(_folder).EnumerateFiles("*" + Extension).OrderByDescending(file => file.LastWriteTimeUtc))
        {
            total += file.Length;
            if (++kept > maxEntries || total > maxBytes)
            {
                try
                {
                    file.Delete();
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // Left for the next prune.
                }
            }
        }
    }

    private string PathFor(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        if (name.AsSpan().ContainsAny(Path.GetInvalidFileNameChars()) || name.Contains("..", StringComparison.Ordinal))
        {
            throw new ArgumentException("The name is not a plain file name.", nameof(name));
        }

        return Path.Combine(_folder, name + Extension);
    }

    /// <summary>Collects one entry's bytes and seals them into place on commit.</summary>
    public sealed class Writer : IAsyncDisposable
    {
        private readonly string _path;
        private readonly byte[] _key;
        private readonly MemoryStream _buffer;

        internal Writer(string path, byte[] key, int length)
        {
            _path = path;
            _key = key;
            _buffer = new MemoryStream(length);
        }

        public Task WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken) =>
            _buffer.WriteAsync(bytes, cancellationToken).AsTask();

        public async Task<bool> CommitAsync(CancellationToken cancellationToken)
        {
            var plain = _buffer.GetBuffer().AsMemory(0, (int)_buffer.Length);
            var sealedBytes = new byte[NonceLength + TagLength + plain.Length];
            RandomNumberGenerator.Fill(sealedBytes.AsSpan(0, NonceLength));
            using (var aes = new AesGcm(_key, TagLength))
            {
                aes.Encrypt(sealedBytes.AsSpan(0, NonceLength), plain.Span, sealedBytes.AsSpan(NonceLength + TagLength), sealedBytes.AsSpan(NonceLength, TagLength));
            }

            var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(temporary, sealedBytes, cancellationToken).ConfigureAwait(false);
                File.Move(temporary, _path, overwrite: true);
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                File.Delete(temporary);
                return false;
            }
        }

        public ValueTask DisposeAsync()
        {
            CryptographicOperations.ZeroMemory(_buffer.GetBuffer());
            CryptographicOperations.ZeroMemory(_key);
            return _buffer.DisposeAsync();
        }
    }
}
