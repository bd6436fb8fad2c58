/*
 * Recovers rows left in a SQLite database file by reading its pages directly, without a SQLite
 * engine. Scan checks the 100-byte file header and derives the page size, usable size and text
 * encoding from it. A header that fails these checks yields an empty list. Otherwise it hands
 * these values to a Pass, which reads the freelist first and then visits every page in order,
 * collecting byte ranges that no live cell occupies. Each range is searched for bytes that parse
 * as a record matching one of the caller's table descriptions. The optional accept callback
 * decides which candidates go into Found, which Scan returns.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Valdetec.Infrastructure.Recovery;

/// <summary>
/// Finds residual records in unused SQLite storage: free pages, reusable space inside live pages,
/// and deleted rows not yet overwritten by vacuuming.
/// </summary>
public static class SqliteResidueScanner
{
    /// <summary>
    /// Size of the file header at the start of page 1; page 1's b-tree header begins right after
    /// it.
    /// </summary>
    private const int HeaderSize = 100;
    private const int MaximumVarintLength = 9;
    /// <summary>
    /// Upper bounds that reject absurd lengths parsed from noise before they reach decoding or the
    /// payload-sized allocation in ReadWithOverflow.
    /// </summary>
    private const long MaximumValueLength = 1024L * 1024 * 16;
    private const long MaximumPayloadLength = 1024L * 1024 * 64;

    /// <summary>
    /// The 16-byte signature, including its trailing NUL.
    /// </summary>
    private static ReadOnlySpan<byte> Magic => "SQLite format 3\0"u8;

    /// <summary>
    /// The sharing flags let the file open while other handles hold it for writing or deletion; the
    /// stream is disposed once the scan returns.
    /// </summary>
    public static IReadOnlyList<ResidueRecord> Scan(
        string databasePath,
        IReadOnlyList<ResidueTable> tables,
        Func<ResidueRecord, bool>? accept = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(databasePath);
        ArgumentNullException.ThrowIfNull(tables);

        using var stream = new FileStream(
            databasePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            65536,
            FileOptions.RandomAccess);
        return Scan(stream, tables, accept, cancellationToken);
    }

    /// <summary>
    /// Pages are read by absolute position, so the stream must be seekable. Its position is left
    /// wherever the last read ended.
    /// </summary>
    public static IReadOnlyList<ResidueRecord> Scan(
        Stream database,
        IReadOnlyList<ResidueTable> tables,
        Func<ResidueRecord, bool>? accept = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(tables);
        if (!database.CanSeek)
        {
            throw new ArgumentException("The database stream must be seekable.", nameof(database));
        }
        if (tables.Count == 0 || database.Length < HeaderSize) return [];

        Span<byte> header = stackalloc byte[HeaderSize];
        database.Position = 0;
        database.ReadExactly(header);
        if (!header[..16].SequenceEqual(Magic)) return [];

        int pageSize = BinaryPrimitives.ReadUInt16BigEndian(header[16..]);
        // A stored 1 stands for 65536, which does not fit in the 16-bit field.
        if (pageSize == 1) pageSize = 65536;
        // Byte 20 gives the reserved bytes at the end of every page, so a 4096-byte page with 0
        // reserved has 4096 usable bytes.
        var usable = pageSize - header[20];
        if (pageSize < 512 || (pageSize & (pageSize - 1)) != 0 || usable < 480) return [];

        // The throwing encoders make TryDecode reject byte runs that are not valid text, instead
        // of silently substituting characters.
        var encoding = BinaryPrimitives.ReadUInt32BigEndian(header[56..]) switch
        {
            0 or 1 => (Encoding)new UTF8Encoding(false, true),
            2 => new UnicodeEncoding(false, false, true),
            3 => new UnicodeEncoding(true, false, true),
            _ => null
        };
        if (encoding is null) return [];

        // Tables are ordered widest first so that, at any offset, a wider description is tried
        // before a narrower one that might match only a prefix of the same record.
        var pass = new Pass(
            database,
            pageSize,
            usable,
            encoding,
            tables.OrderByDescending(static table => table.Columns.Count).ToArray(),
            accept);
        // Offset 32 holds the first freelist trunk page. A value above int.MaxValue wraps negative
        // here, and ReadFreeList then reads no trunk at all.
        pass.Run((int)BinaryPrimitives.ReadUInt32BigEndian(header[32..]), cancellationToken);
        return pass.Found;
    }

    /// <summary>
    /// Tells whether a serial type can belong to the given column, so random bytes can be rejected
    /// early.
    /// </summary>
    private static bool IsPlausible(long type, ResidueColumn column)
    {
        // Serial types 10 and 11 are reserved, and negative values come only from nine-byte
        // varints with the top bit set.
        if (type is < 0 or 10 or 11 || ValueLength(type) > MaximumValueLength) return false;
        if (column.IsRowIdAlias) return type == 0; // NULL is the stored form of an INTEGER PRIMARY KEY.

        var isNull = type == 0;
        var isInteger = type is >= 1 and <= 6 or 8 or 9;
        var isReal = type == 7;
        var isBlob = type >= 13 && (type & 1) == 1;
        // Text columns accept only NULL or odd serial types from 13 up. Real columns also accept
        // integers. Columns with any other affinity accept every type.
        return column.Affinity switch
        {
            ResidueAffinity.WholeNumber => isNull || isInteger,
            ResidueAffinity.Real => isNull || isInteger || isReal,
            ResidueAffinity.Text => isNull || isBlob,
            _ => true
        };
    }

    /// <summary>
    /// Byte length of a value of the given serial type. For example, type 25 gives (25 - 12) / 2 =
    /// 6 bytes and type 24 also gives 6; the division drops the low bit that marks text.
    /// </summary>
    private static long ValueLength(long type) => type switch
    {
        < 12 => type switch
        {
            0 or 8 or 9 => 0,
            1 => 1,
            2 => 2,
            3 => 3,
            4 => 4,
            5 => 6,
            6 or 7 => 8,
            _ => 0
        },
        _ => (type - 12) / 2
    };

    /// <summary>
    /// Turns the raw bytes of one value into a long, double, byte array, string or null. It returns
    /// false only for text that does not decode or contains control characters.
    /// </summary>
    private static bool TryDecode(ReadOnlySpan<byte> bytes, long type, Encoding encoding, out object? value)
    {
        if (type is >= 1 and <= 6)
        {
            // The first byte is sign-extended and the rest are shifted in big-endian, so the bytes
            // FF 38 give -1, then (-1 << 8) | 0x38 = -200.
            long integer = (sbyte)bytes[0];
            for (var i = 1; i < bytes.Length; i++) integer = (integer << 8) | bytes[i];
            value = integer;
            return true;
        }

        switch (type)
        {
            case 0:
                value = null;
                return true;
            case 7:
                value = BinaryPrimitives.ReadDoubleBigEndian(bytes);
                return true;
            case 8:
                value = 0L;
                return true;
            case 9:
                value = 1L;
                return true;
            default:
                // Even serial types from 12 up are blobs and are copied out.
                if ((type & 1) == 0)
                {
                    value = bytes.ToArray();
                    return true;
                }

                try
                {
                    // An invalid sequence makes the throwing encoding raise
                    // DecoderFallbackException, which derives from ArgumentException and is caught
                    // below.
                    var text = encoding.GetString(bytes);
                    // Reject garbage that happens to decode as text.
                    foreach (var ch in text)
                    {
                        if (ch < ' ' && ch is not ('\t' or '\n' or '\r'))
                        {
                            value = null;
                            return false;
                        }
                    }
                    value = text;
                    return true;
                }
                catch (ArgumentException)
                {
                    value = null;
                    return false;
                }
        }
    }

    /// <summary>
    /// Reads a SQLite big-endian varint. Each of the first eight bytes adds seven bits and ends the
    /// value when its high bit is clear, so 0x81 0x00 gives (1 &lt;&lt; 7) | 0 = 128 with length 2.
    /// </summary>
    private static bool TryReadVarint(ReadOnlySpan<byte> bytes, int offset, out long value, out int length)
    {
        ulong result = 0;
        for (var index = 0; index < MaximumVarintLength && offset + index < bytes.Length; index++)
        {
            var current = bytes[offset + index];
            // The ninth byte contributes all eight of its bits and always ends the value.
            if (index == 8)
            {
                result = (result << 8) | current;
                value = unchecked((long)result);
                length = index + 1;
                return true;
            }

            result = (result << 7) | (uint)(current & 0x7f);
            if ((current & 0x80) == 0)
            {
                value = unchecked((long)result);
                length = index + 1;
                return true;
            }
        }

        // The bytes ran out before a terminating byte, or the offset was already past the end.
        value = 0;
        length = 0;
        return false;
    }

    /// <summary>
    /// Holds the state of one scan. The page buffers and the freelist sets are filled and reused as
    /// Run walks the file, and Found collects the results.
    /// </summary>
    private sealed class Pass
    {
        private readonly Stream _database;
        private readonly int _pageSize;
        private readonly int _usable;
        private readonly Encoding _encoding;
        private readonly ResidueTable[] _tables;
        private readonly Func<ResidueRecord, bool>? _accept;
        private readonly int _pageCount;
        /// <summary>
        /// _page holds the page being scanned, and _other receives overflow pages so that reading
        /// them leaves _page intact.
        /// </summary>
        private readonly byte[] _page, _other;
        private readonly HashSet<int> _freeLeaves;
        /// <summary>
        /// Maps each freelist trunk page to the offset just past its leaf-pointer array.
        /// </summary>
        private readonly Dictionary<int, int> _freeTrunks;
        /// <summary>
        /// Scratch array for serial types, sized for the widest table. Each record attempt
        /// overwrites it.
        /// </summary>
        private readonly long[] _types;

        public Pass(
            Stream database,
            int pageSize,
            int usable,
            Encoding encoding,
            ResidueTable[] tables,
            Func<ResidueRecord, bool>? accept)
        {
            _database = database;
            _pageSize = pageSize;
            _usable = usable;
            _encoding = encoding;
            _tables = tables;
            _accept = accept;
            // Counts whole pages only. The cap one below int.MaxValue keeps Run's page counter
            // from overflowing on its final increment.
            _pageCount = (int)Math.Min(_database.Length / _pageSize, int.MaxValue - 1);
            _page = new byte[_pageSize];
            _other = new byte[_pageSize];
            _freeLeaves = [];
            _freeTrunks = [];
            _types = new long[tables.Max(table => table.Columns.Count)];
            Found = [];
        }

        public List<ResidueRecord> Found { get; }

        /// <summary>
        /// The freelist must be read first, because it decides whether each page is scanned as a
        /// free page, a trunk or a b-tree page.
        /// </summary>
        public void Run(int firstTrunk, CancellationToken cancellationToken)
        {
            ReadFreeList(firstTrunk);
            var regions = new List<(int Start, int End, ResidueOrigin Origin)>();
            for (var number = 1; number <= _pageCount; number++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A short read means the file ends mid-page, so scanning stops there.
                if (!ReadPage(_page, number)) break;

                regions.Clear();
                if (_freeLeaves.Contains(number))
                {
                    regions.Add((0, _usable, ResidueOrigin.FreePage));
                }
                else if (_freeTrunks.TryGetValue(number, out var trunkStart))
                {
                    // A trunk's entries are pointers, not schema data. Unused storage starts
                    // only at the end of the complete leaf array.
                    regions.Add((trunkStart, _usable, ResidueOrigin.FreePage));
                }
                else
                {
                    // On page 1 the b-tree header follows the 100-byte file header.
                    AddUnusedRegions(number, number == 1 ? HeaderSize : 0, regions);
                }

                foreach (var region in regions)
                {
                    ScanRegion(region.Start, region.End, region.Origin, number);
                }
            }
        }

        private bool ReadPage(byte[] buffer, int number)
        {
            // The multiplication is done in long and checked, so large page numbers cannot wrap
            // the offset.
            _database.Position = checked((long)(number - 1) * _pageSize);
            return _database.ReadAtLeast(buffer, _pageSize, throwOnEndOfStream: false) == _pageSize;
        }

        /// <summary>
        /// Follows the trunk chain, recording every trunk and the in-range leaf pages it lists.
        /// </summary>
        private void ReadFreeList(int firstTrunk)
        {
            var trunk = firstTrunk;
            // The walk stops on a zero or out-of-range pointer, on a trunk already seen, which
            // breaks cycles, or on a failed read.
            while (trunk > 0 && trunk <= _pageCount && !_freeTrunks.ContainsKey(trunk) && ReadPage(_page, trunk))
            {
                // Cap the next pointer: page numbers are ints.
                var next = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(_page), int.MaxValue);
                // The leaf count is capped to what fits after the 8-byte trunk header; with 4096
                // usable bytes that is (4096 - 8) / 4 = 1022.
                var claimed = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(_page.AsSpan(4)), (uint)((_usable - 8) / 4));
                _freeTrunks[trunk] = 8 + 4 * claimed;
                for (var index = 0; index < claimed; index++)
                {
                    var leaf = BinaryPrimitives.ReadUInt32BigEndian(_page.AsSpan(8 + 4 * index));
                    if (leaf > 0 && leaf <= (uint)_pageCount) _freeLeaves.Add((int)leaf);
                }

                trunk = next;
            }

            // A page listed both as trunk and leaf is treated as a trunk, so its pointer array is
            // never scanned as residue.
            _freeLeaves.ExceptWith(_freeTrunks.Keys);
        }

        /// <summary>
        /// For a b-tree page, adds the gap between the cell-pointer array and the cell content,
        /// plus every freeblock in the freeblock chain.
        /// </summary>
        private void AddUnusedRegions(int number, int headerOffset, List<(int, int, ResidueOrigin)> regions)
        {
            var type = _page[headerOffset];
            // Page types 2 and 5 are interior pages, 10 and 13 are leaves, and any other byte
            // means the page is not a b-tree page.
            if (type is not (2 or 5 or 10 or 13)) return;

            var isInterior = type is 2 or 5;
            var headerLength = isInterior ? 12 : 8;
            var firstFreeblock = BinaryPrimitives.ReadUInt16BigEndian(_page.AsSpan(headerOffset + 1));
            var cells = BinaryPrimitives.ReadUInt16BigEndian(_page.AsSpan(headerOffset + 3));
            int contentStart = BinaryPrimitives.ReadUInt16BigEndian(_page.AsSpan(headerOffset + 5));
            // A content-start field of 0 stands for 65536.
            contentStart = contentStart == 0 ? 65536 : contentStart;
            var pointerEnd = headerOffset + headerLength + 2 * cells;
            if (pointerEnd < contentStart && contentStart <= _usable) regions.Add((pointerEnd, contentStart, ResidueOrigin.UnusedSpace));

            var previous = 0;
            int block = firstFreeblock;
            // Freeblocks must appear at strictly increasing offsets, which also ends the walk on a
            // zero pointer or a loop.
            while (block > previous && block + 4 <= _usable)
            {
                var next = BinaryPrimitives.ReadUInt16BigEndian(_page.AsSpan(block));
                var size = BinaryPrimitives.ReadUInt16BigEndian(_page.AsSpan(block + 2));
                // A freeblock needs at least its own 4-byte header and must end within the usable
                // area.
                if (size < 4 || block + size > _usable) break;

                if (type == 13)
                {
                    // Only table leaves hold whole records with a rowid prefix, so the
                    // header-rebuild attempt applies to them alone.
                    RebuildOverwrittenRow(block, size, number);
                }

                // The first four bytes are the freeblock's next pointer and size, so scanning
                // starts after them.
                regions.Add((block + 4, block + size, ResidueOrigin.FreedRow));
                previous = block;
                block = next;
            }
        }

        /// <summary>
        /// Slides through the region one offset at a time. At each offset the first table whose
        /// record is accepted wins, and the scan then jumps past the bytes that record consumed.
        /// </summary>
        private void ScanRegion(int start, int end, ResidueOrigin origin, int pageNumber)
        {
            var offset = start;
            while (offset < end)
            {
                var advance = 0;
                foreach (var table in _tables)
                {
                    if (TryReadRecord(offset, end, table, origin, pageNumber, out var record, out var length) && record is not null)
                    {
                        if (_accept is null || _accept(record))
                        {
                            Found.Add(record);
                            advance = length;
                            break;
                        }
                    }
                }

                // With no accepted record the scan moves forward by a single byte, so records at
                // any alignment can be found.
                offset += Math.Max(advance, 1);
            }
        }

        /// <summary>
        /// Tries to parse a record at offset for one table. It accepts truncated bodies and reports
        /// how many columns decoded and whether all of them did.
        /// </summary>
        private bool TryReadRecord(
            int offset,
            int end,
            ResidueTable table,
            ResidueOrigin origin,
            int pageNumber,
            out ResidueRecord? record,
            out int length)
        {
            record = null;
            length = 0;
            var data = _page.AsSpan(0, end);
            // The header must hold at least one byte per required column plus its own length
            // varint, at most nine bytes per column, and must fit inside the region.
            if (!SqliteResidueScanner.TryReadVarint(data, offset, out var headerLength, out var headerLengthBytes) ||
                headerLength < headerLengthBytes + (long)table.MinimumStoredColumns ||
                headerLength > headerLengthBytes + (long)MaximumVarintLength * table.Columns.Count ||
                offset + headerLength > end)
            {
                return false;
            }

            var recordEnd = offset + (int)headerLength;
            var types = _types.AsSpan(0, table.Columns.Count);
            // Slicing at recordEnd makes TryReadTypes fail unless the serial types exactly fill
            // the declared header.
            if (!TryReadTypes(data[..recordEnd], offset + headerLengthBytes, table, 0, types, out var stored) ||
                stored < table.MinimumStoredColumns)
            {
                return false;
            }

            var payload = headerLength + BodyLength(types[..stored]);
            if (payload > MaximumPayloadLength) return false;

            ReadOnlySpan<byte> bytes;
            int consumed;
            // Decides, as SQLite does, how much of the payload sits on the page before the
            // overflow pointer.
            var local = LocalPayloadLength(payload);
            if (local == payload)
            {
                // A body running past the region end is cut off there, and TryDecodeValues then
                // keeps only the values that fit.
                consumed = (int)Math.Min(payload, end - offset);
                bytes = _page.AsSpan(offset, consumed);
            }
            else if (offset + local + 4 <= end)
            {
                // A long value needs its overflow chain. Return only the stored local prefix
                // if the chain itself is absent.
                consumed = local + 4;
                bytes = ReadWithOverflow(offset, local, payload);
            }
            else
            {
                // The overflow pointer lies beyond the region, so only the local bytes that fit
                // are used.
                consumed = Math.Min(local, end - offset);
                bytes = _page.AsSpan(offset, consumed);
            }

            if (!TryDecodeValues(bytes, (int)headerLength, types[..stored], table, out var values, out var decoded) ||
                decoded == 0) return false;
            var complete = decoded == stored;
            // The rowid is looked up only for complete records, since its match depends on the
            // full payload length.
            var rowId = complete ? ReadRowIdBefore(offset, payload) : null;
            record = new ResidueRecord(table, rowId, values, decoded, complete, origin, pageNumber);
            length = consumed;
            return true;
        }

        /// <summary>
        /// Rebuilds a freed table-leaf cell whose first four bytes were overwritten, for tables
        /// whose first column is a rowid alias and so stores a one-byte NULL type.
        /// </summary>
        private void RebuildOverwrittenRow(int block, int size, int pageNumber)
        {
            // The freeblock header overwrites the first four bytes of a freed cell. Try to rebuild
            // the record header from the serial types that follow it.
            var data = _page.AsSpan(0, block + size);
            foreach (var table in _tables)
            {
                if (!table.Columns[0].IsRowIdAlias) continue;
                var types = _types.AsSpan(0, table.Columns.Count);
                // With offset 3, the header-length byte is assumed at block+3 and every serial
                // type starts at block+4. With offset 2, the length is assumed at block+2, the
                // lost byte at block+3 is taken as the rowid column's NULL type, and reading
                // starts from column 1.
                foreach (var headerOffset in new[] { 3, 2 })
                {
                    var skipRowId = headerOffset != 3;
                    types[0] = 0;
                    var position = block + 4;
                    var stored = skipRowId ? 1 : 0;
                    long bodyLength = 0;
                    while (stored < table.Columns.Count &&
                           TryReadVarint(data, position, out var type, out var typeLength) &&
                           IsPlausible(type, table.Columns[stored]))
                    {
                        types[stored++] = type;
                        position += typeLength;
                        bodyLength += ValueLength(type);
                        // This is the header length, counting its own length byte.
                        var length = position - (block + headerOffset);
                        // The record must end exactly at the freeblock end. For example, a 13-byte
                        // freeblock with offset 3 and types 0, 2 and 21 gives a header length of 4
                        // and a body of 0 + 2 + 4 = 6, and 3 + 4 + 6 = 13.
                        if (stored >= table.MinimumStoredColumns && length <= 127 && block + headerOffset + length + bodyLength == data.Length &&
                            TryDecodeValues(_page.AsSpan(block + headerOffset, size - headerOffset), length, types[..stored], table, out var decoded, out var prefixDecoded) &&
                            prefixDecoded == stored)
                        {
                            // The rowid was among the overwritten bytes, so none is reported.
                            var record = new ResidueRecord(table, null, decoded, prefixDecoded, true, ResidueOrigin.FreedRow, pageNumber);
                            if (_accept is null || _accept(record))
                            {
                                Found.Add(record);
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads serial types from position up to the end of the header, one per column starting at
        /// firstColumn. Fewer types than columns is allowed, but more types than columns, or an
        /// implausible type, fails.
        /// </summary>
        private static bool TryReadTypes(
            ReadOnlySpan<byte> header,
            int position,
            ResidueTable table,
            int firstColumn,
            Span<long> types,
            out int stored)
        {
            stored = firstColumn;
            while (position < header.Length)
            {
                if (stored == table.Columns.Count ||
                    !TryReadVarint(header, position, out var type, out var length) ||
                    !IsPlausible(type, table.Columns[stored]))
                {
                    return false;
                }

                types[stored++] = type;
                position += length;
            }

            // Fails when the last varint would run past the end of the header.
            return position == header.Length;
        }

        private static long BodyLength(ReadOnlySpan<long> types)
        {
            long length = 0;
            foreach (var type in types) length += ValueLength(type);
            return length;
        }

        /// <summary>
        /// Decodes values in column order into an array sized for the whole table, so unread
        /// trailing columns stay null. It stops quietly at the first value that does not fit in
        /// data, but fails on a value that does not decode.
        /// </summary>
        private bool TryDecodeValues(
            ReadOnlySpan<byte> data,
            int headerLength,
            ReadOnlySpan<long> types,
            ResidueTable table,
            out object?[] values,
            out int decoded)
        {
            values = new object?[table.Columns.Count];
            decoded = 0;
            var position = headerLength;
            for (var index = 0; index < types.Length; index++)
            {
                var length = ValueLength(types[index]);
                if (position + length > data.Length) break;
                if (!TryDecode(data.Slice(position, (int)length), types[index], _encoding, out var value)) return false;

                values[index] = value;
                position += (int)length;
                decoded = index + 1;
            }

            return true;
        }

        /// <summary>
        /// Applies SQLite's table-leaf split. With 4096 usable bytes the maximum local size is 4061
        /// and the minimum is 130688 / 255 - 23 = 489, so a 5000-byte payload keeps 489 + (4511 %
        /// 4092) = 908 bytes on the page.
        /// </summary>
        private int LocalPayloadLength(long payload)
        {
            var maximumLocal = _usable - 35;
            if (payload <= maximumLocal) return (int)payload;

            var minimumLocal = (_usable - 12) * 32 / 255 - 23;
            var local = minimumLocal + (payload - minimumLocal) % (_usable - 4);
            return local > maximumLocal ? minimumLocal : (int)local;
        }

        /// <summary>
        /// Rebuilds a long payload from its local prefix and the overflow chain. Each overflow page
        /// starts with a 4-byte next pointer followed by usable - 4 data bytes.
        /// </summary>
        private ReadOnlySpan<byte> ReadWithOverflow(int offset, int local, long payload)
        {
            var record = new byte[payload];
            _page.AsSpan(offset, local).CopyTo(record);
            var copied = local;
            var page = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(_page.AsSpan(offset + local)), int.MaxValue);
            var seen = new HashSet<int>();
            // Only pages on the freelist are followed, and each at most once. The chain also stops
            // on a failed read, so the result may be only a prefix of the payload.
            while (copied < record.Length && _freeLeaves.Contains(page) && seen.Add(page) && ReadPage(_other, page))
            {
                var length = Math.Min(_usable - 4, record.Length - copied);
                _other.AsSpan(4, length).CopyTo(record.AsSpan(copied));
                copied += length;
                page = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(_other), int.MaxValue);
            }

            return record.AsSpan(0, copied);
        }

        /// <summary>
        /// Looks for a payload-size varint and a rowid varint that end exactly at recordStart. For
        /// example, a 300-byte payload stored as 0x82 0x2C at offsets 197 and 198, followed by the
        /// rowid byte 0x05 at 199, yields rowid 5 for a record at 200. The first combination that
        /// matches wins.
        /// </summary>
        private long? ReadRowIdBefore(int recordStart, long payloadLength)
        {
            // A table leaf cell stores the payload size and then the rowid as varints right
            // before the record, so try each possible width of both.
            var data = _page.AsSpan(0, recordStart);
            for (var rowIdBytes = 1; rowIdBytes <= MaximumVarintLength && rowIdBytes <= recordStart; rowIdBytes++)
            {
                var rowIdOffset = recordStart - rowIdBytes;
                if (!TryReadVarint(data, rowIdOffset, out var rowId, out var consumed) || consumed != rowIdBytes) continue;

                for (var payloadBytes = 1; payloadBytes <= MaximumVarintLength && payloadBytes <= rowIdOffset; payloadBytes++)
                {
                    var payloadOffset = rowIdOffset - payloadBytes;
                    if (TryReadVarint(data[..rowIdOffset], payloadOffset, out var payload, out var payloadConsumed) &&
                        payloadConsumed == payloadBytes && payload == payloadLength)
                        return rowId;
                }
            }

            return null;
        }
    }
}
