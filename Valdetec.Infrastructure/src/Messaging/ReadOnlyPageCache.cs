/*
 * Serves reads of a seekable stream from 4096-byte pages kept in a segmented LRU: a loaded page
 * enters probation, any later hit moves it to protected, and protected overflow falls back to
 * probation. Read splits a request at page boundaries and GetPage supplies each page, reading the
 * stream only on a miss. Evicted, failed and disposed pages are zeroed, and the code takes no
 * locks.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;

namespace Valdetec.Infrastructure.Messaging;

internal sealed class ReadOnlyPageCache : IDisposable
{
    internal const int PageBytes = 4096;
    private readonly Stream _source;
    private readonly int _probationLimit, _protectedLimit;
    private readonly Dictionary<long, LinkedListNode<Page>> _pages = [];
    private readonly LinkedList<Page> _probation = [], _protected = [];
    private bool _disposed;

    internal ReadOnlyPageCache(Stream source, int capacityBytes)
    {
        ArgumentNullException.ThrowIfNull(source);
        // At the 16 KiB minimum there are four pages, split as one probation page and three
        // protected pages.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacityBytes, 16 * 1024);
        _source = source;
        int pages = capacityBytes / PageBytes;
        // Integer division rounds both limits down, so capacity beyond a whole page is never used.
        _probationLimit = pages / 4;
        _protectedLimit = pages - _probationLimit;
    }

    internal long SourceBytesRead { get; private set; }
    internal int RetainedBytes => _pages.Count * PageBytes;

    internal int Read(long offset, Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        int total = 0;
        // Stops at the end of the stream, so the result can be shorter than destination, and it is
        // 0 for an offset at or past the end.
        while (!destination.IsEmpty && offset < _source.Length)
        {
            // Offset 5000 gives page 4096 and inside 904, so at most 3192 bytes come from this
            // page.
            long pageOffset = offset / PageBytes * PageBytes;
            var page = GetPage(pageOffset);
            int inside = (int)(offset - pageOffset);
            int length = Math.Min(page.Length - inside, destination.Length);
            page.Bytes.AsSpan(inside, length).CopyTo(destination);
            offset += length; total += length;
            destination = destination[length..];
        }
        return total;
    }

    private Page GetPage(long offset)
    {
        if (_pages.TryGetValue(offset, out var node))
        {
            // A hit from either list moves to the protected tail, and a demoted page joins the
            // probation tail as its newest entry.
            if (ReferenceEquals(node.List, _protected)) _protected.Remove(node);
            else _probation.Remove(node);
            _protected.AddLast(node);
            if (_protected.Count > _protectedLimit)
            {
                var demoted = _protected.First!; _protected.RemoveFirst(); _probation.AddLast(demoted);
            }
            return node.Value;
        }

        LinkedListNode<Page> replacement;
        // On a miss, a full probation list gives up its oldest page, whose node and buffer are
        // reused; otherwise a new page is allocated.
        if (_probation.Count >= _probationLimit)
        {
            replacement = _probation.First!;
            _probation.RemoveFirst();
            _pages.Remove(replacement.Value.Offset);
            CryptographicOperations.ZeroMemory(replacement.Value.Bytes);
        }
        else replacement = new LinkedListNode<Page>(new Page());

        var page = replacement.Value;
        page.Offset = offset;
        // Only the stream's last page can be shorter than 4096 bytes.
        page.Length = (int)Math.Min(PageBytes, _source.Length - offset);
        // A failed or short read wipes the buffer and rethrows before the page is registered, so
        // no partial page is ever cached.
        try
        {
            _source.Position = offset;
            int filled = 0;
            while (filled < page.Length)
            {
                int read = _source.Read(page.Bytes.AsSpan(filled, page.Length - filled));
                if (read == 0) throw new EndOfStreamException("The immutable backup stream ended before its declared length.");
                filled += read; SourceBytesRead += read;
            }
        }
        catch { CryptographicOperations.ZeroMemory(page.Bytes); throw; }
        _pages.Add(offset, replacement);
        _probation.AddLast(replacement);
        return page;
    }

    public void Dispose()
    {
        _disposed = true;
        foreach (var node in _pages.Values) CryptographicOperations.ZeroMemory(node.Value.Bytes);
        _pages.Clear(); _probation.Clear(); _protected.Clear();
    }

    private sealed class Page
    {
        internal long Offset { get; set; }
        internal int Length { get; set; }
        internal byte[] Bytes { get; } = new byte[PageBytes];
    }
}
