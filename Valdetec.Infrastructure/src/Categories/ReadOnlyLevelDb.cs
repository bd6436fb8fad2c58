/*
 * Rebuilds the newest live key/value pairs of a LevelDB database from an in-memory map of its
 * files, and never touches a copy on disk. Read resolves CURRENT to the active manifest. It
 * replays that manifest's edits to learn which table files are live and which log files still
 * count. It then feeds every table entry and every log write-batch entry into one shared
 * dictionary keyed by the Base64 text of the user key. Store keeps only the highest-sequence entry
 * per key, so a newer write wins whichever file it came from. Every decoding step enforces size
 * and count limits and reports malformed input as InvalidDataException.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using ZstdSharp;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// A bounded, read-only decoder for immutable single-file Chrome LevelDB snapshots.
/// It never opens, repairs, or compacts the source database.
/// </summary>
internal static class ReadOnlyLevelDb
{
    /// <summary>
    /// Each table block is followed by a one-byte compression type and a four-byte masked CRC,
    /// which ReadBlock checks before decoding.
    /// </summary>
    private const int BlockTrailerSize = 5;
    private const int FooterSize = 48;
    /// <summary>
    /// Manifest and log files are split into 32 KiB physical blocks, and a 7-byte record header
    /// never straddles a block boundary.
    /// </summary>
    private const int LogBlockSize = 32768;
    private const int LogHeaderSize = 7;
    /// <summary>
    /// These limits bound the memory spent on each decoded unit; exceeding any of them raises
    /// InvalidDataException instead of truncating data.
    /// </summary>
    private const int MaxBlockBytes = 64 * 1024 * 1024;
    private const int MaxLogicalLogRecordBytes = 64 * 1024 * 1024;
    private const int MaxRecords = 500_000;
    private const int MaxTables = 25_000;
    private const int MaxKeyBytes = 1024 * 1024;
    private const int MaxValueBytes = 64 * 1024 * 1024;
    private const long MaxLiveValueBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Compared against the last eight bytes of every table footer, read little-endian.
    /// </summary>
    private const ulong TableMagic = 0xdb4775248b80fb57UL;

    /// <summary>
    /// Returns the live records sorted by key, plus counts of table files the manifest lists but
    /// the map lacks and of table or log files that failed to decode. A problem with CURRENT or the
    /// manifest ends the call, but a damaged table or log is only counted.
    /// </summary>
    public static LevelDbReadResult Read(IReadOnlyDictionary<string, byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);

        // Paths are reduced to their file name and compared case-insensitively, so "a/CURRENT" and
        // "b/current" count as duplicates and throw. Paths that yield an empty name are ignored.
        var byName = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, contents) in files)
        {
            var name = Path.GetFileName(path);
            if (name.Length > 0 && !byName.TryAdd(name, contents))
            {
                throw new InvalidDataException("The LevelDB snapshot contains duplicate file names.");
            }
        }

        if (!byName.TryGetValue("CURRENT", out var current))
        {
            throw new InvalidDataException("The LevelDB snapshot has no CURRENT file.");
        }

        // Manifest errors are not caught here, because without the manifest no set of live tables
        // is known.
        var manifestName = ReadCurrent(current);
        if (!byName.TryGetValue(manifestName, out var manifestBytes))
        {
            throw new InvalidDataException("The LevelDB snapshot is missing its active manifest.");
        }

        var manifest = ReadManifest(manifestBytes);
        var latest = new Dictionary<string, VersionedValue>(StringComparer.Ordinal);
        var missingTables = 0;
        var damagedFiles = 0;

        // Tables are read in ascending file number; Store's sequence rule, not this order, decides
        // which version of a key survives.
        foreach (var tableNumber in manifest.ActiveTables.Order())
        {
            // The ".ldb" name is tried first and ".sst" only as a fallback, so if both exist only
            // the ".ldb" contents are read.
            if (!TryGetNumberedFile(byName, tableNumber, ".ldb", out var table) &&
                !TryGetNumberedFile(byName, tableNumber, ".sst", out table))
            {
                missingTables++;
                continue;
            }

            try
            {
                // Entries stored before a failure stay in the dictionary. Safety-limit violations
                // are also InvalidDataException, so they count here as a damaged file rather than
                // ending the read.
                ReadTable(table, latest);
            }
            catch (InvalidDataException)
            {
                damagedFiles++;
            }
        }

        // With LogNumber 12 and PreviousLogNumber 9, the logs 000009, 000012 and 000015 are kept
        // and 000010 is skipped. A LogNumber of 0 keeps every log.
        var logs = NumberedFiles(byName, ".log")
            .Where(item => manifest.LogNumber == 0 || item.Number >= manifest.LogNumber || item.Number == manifest.PreviousLogNumber)
            .OrderBy(item => item.Number);
        foreach (var (_, log) in logs)
        {
            try
            {
                // ReadLogRecords decodes the whole log before any batch is applied, so a log
                // checksum failure discards that entire log. A bad batch leaves the earlier
                // batches applied.
                foreach (var record in ReadLogRecords(log))
                {
                    ReadWriteBatch(record, latest);
                }
            }
            catch (InvalidDataException)
            {
                damagedFiles++;
            }
        }

        var records = new List<LevelDbRecord>(latest.Count);
        long liveBytes = 0;
        // Sorting by the Base64 identity with ordinal comparison gives the same output order on
        // every run; deleted keys are dropped here after they have hidden any older value.
        foreach (var value in latest.Values.OrderBy(value => value.KeyIdentity, StringComparer.Ordinal))
        {
            if (value.Deleted)
            {
                continue;
            }

            // The running total uses checked arithmetic, and going past the limit throws out of
            // Read instead of being counted as damage.
            liveBytes = checked(liveBytes + value.Value.Length);
            if (liveBytes > MaxLiveValueBytes)
            {
                throw new InvalidDataException("The LevelDB snapshot exceeds the live-value safety limit.");
            }

            records.Add(new LevelDbRecord(value.Key, value.Value));
        }

        return new LevelDbReadResult(records, missingTables, damagedFiles);
    }

    /// <summary>
    /// Decodes with strict UTF-8 so that invalid bytes throw, trims surrounding whitespace and
    /// validates the result as a manifest file name.
    /// </summary>
    private static string ReadCurrent(ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty || bytes.Length > 1024)
        {
            throw new InvalidDataException("The LevelDB CURRENT file has an invalid size.");
        }

        string name;
        try
        {
            name = new UTF8Encoding(false, true).GetString(bytes).Trim();
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException("The LevelDB CURRENT file is not UTF-8.", exception);
        }

        // Only letters, digits, '-' and '_' are allowed, so the name cannot contain separators or
        // dots and the lookup stays a plain key in the snapshot's flat file map.
        if (!name.StartsWith("MANIFEST-", StringComparison.Ordinal) ||
            name.Length > 64 ||
            name.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-' && character != '_'))
        {
            throw new InvalidDataException("The LevelDB CURRENT file names an invalid manifest.");
        }

        return name;
    }

    /// <summary>
    /// The manifest uses the same record framing as a log. Each record is a run of varint tags,
    /// each followed by its fields, and the edits are applied in file order so a later removal
    /// cancels an earlier addition.
    /// </summary>
    private static ManifestState ReadManifest(ReadOnlySpan<byte> bytes)
    {
        var activeTables = new HashSet<long>();
        long logNumber = 0;
        long previousLogNumber = 0;

        foreach (var record in ReadLogRecords(bytes))
        {
            var reader = new SpanReader(record);
            while (!reader.End)
            {
                // Fields that are not needed are still read, so the reader lands on the next tag.
                var tag = reader.ReadVarint32();
                switch (tag)
                {
                    // Tag 1 carries one length-prefixed string, which is skipped.
                    case 1:
                        reader.ReadLengthPrefixed(MaxKeyBytes);
                        break;
                    case 2:
                        logNumber = CheckedFileNumber(reader.ReadVarint64());
                        break;
                    case 3:
                    case 4:
                        reader.ReadVarint64();
                        break;
                    case 5:
                        reader.ReadVarint32();
                        reader.ReadLengthPrefixed(MaxKeyBytes);
                        break;
                    case 6:
                        reader.ReadVarint32();
                        // Removing a number that was never added is harmless, because
                        // HashSet.Remove simply returns false.
                        activeTables.Remove(CheckedFileNumber(reader.ReadVarint64()));
                        break;
                    case 7:
                    {
                        // Tag 7 carries a level, a file number, a file size and two
                        // length-prefixed keys; only the file number is kept.
                        reader.ReadVarint32();
                        var fileNumber = CheckedFileNumber(reader.ReadVarint64());
                        reader.ReadVarint64();
                        reader.ReadLengthPrefixed(MaxKeyBytes);
                        reader.ReadLengthPrefixed(MaxKeyBytes);
                        activeTables.Add(fileNumber);
                        if (activeTables.Count > MaxTables)
                        {
                            throw new InvalidDataException("The LevelDB manifest lists too many active tables.");
                        }

                        break;
                    }
                    case 9:
                        previousLogNumber = CheckedFileNumber(reader.ReadVarint64());
                        break;
                    // An unknown tag ends the parse with an exception, because its field layout is
                    // unknown and the rest of the record cannot be skipped.
                    default:
                        throw new InvalidDataException(
                            "The LevelDB manifest uses unsupported tag " + tag.ToString(CultureInfo.InvariantCulture) + ".");
                }
            }
        }

        return new ManifestState(activeTables, logNumber, previousLogNumber);
    }

    /// <summary>
    /// Rejects numbers above long.MaxValue so that the cast below cannot wrap to a negative value.
    /// </summary>
    private static long CheckedFileNumber(ulong value)
    {
        if (value > long.MaxValue)
        {
            throw new InvalidDataException("A LevelDB file number is outside the supported range.");
        }

        return (long)value;
    }

    /// <summary>
    /// Walks the two-level table layout. The footer gives the index block, each index entry's value
    /// is the handle of one data block, and every data-block entry goes to ReadInternalRecord and
    /// then into the shared dictionary.
    /// </summary>
    private static void ReadTable(ReadOnlySpan<byte> table, Dictionary<string, VersionedValue> latest)
    {
        if (table.Length < FooterSize)
        {
            throw new InvalidDataException("A LevelDB table is shorter than its footer.");
        }

        var footer = table[^FooterSize..];
        if (BinaryPrimitives.ReadUInt64LittleEndian(footer[^8..]) != TableMagic)
        {
            throw new InvalidDataException("A LevelDB table has an invalid magic number.");
        }

        var footerReader = new SpanReader(footer[..^8]);
        // The first footer handle is read and discarded. Passing the reader by ref moves its
        // offset, so the next call reads the index handle; any padding after it is ignored.
        ReadBlockHandle(ref footerReader);
        var indexHandle = ReadBlockHandle(ref footerReader);

        foreach (var indexEntry in ReadBlockEntries(ReadBlock(table, indexHandle)))
        {
            var handleReader = new SpanReader(indexEntry.Value);
            var dataHandle = ReadBlockHandle(ref handleReader);
            // An index value must hold exactly one block handle with nothing after it.
            if (!handleReader.End)
            {
                throw new InvalidDataException("A LevelDB index contains an invalid block handle.");
            }

            foreach (var entry in ReadBlockEntries(ReadBlock(table, dataHandle)))
            {
                ReadInternalRecord(entry.Key, entry.Value, latest);
            }
        }
    }

    /// <summary>
    /// The offset must fit in int and the size within MaxBlockBytes; ReadBlock later checks both
    /// against the actual table length.
    /// </summary>
    private static BlockHandle ReadBlockHandle(ref SpanReader reader)
    {
        var offset = reader.ReadVarint64();
        var size = reader.ReadVarint64();
        if (offset > int.MaxValue || size > MaxBlockBytes)
        {
            throw new InvalidDataException("A LevelDB block handle exceeds the supported size.");
        }

        return new BlockHandle((int)offset, (int)size);
    }

    private static byte[] ReadBlock(ReadOnlySpan<byte> table, BlockHandle handle)
    {
        // The subtractions avoid overflow while ensuring that the contents and the 5-byte trailer
        // fit. For a 1000-byte table, offset 900 and size 95 pass, and the trailer is bytes 995 to
        // 999.
        if (handle.Offset < 0 ||
            handle.Size < 0 ||
            handle.Offset > table.Length - BlockTrailerSize ||
            handle.Size > table.Length - handle.Offset - BlockTrailerSize)
        {
            throw new InvalidDataException("A LevelDB block handle is outside its table.");
        }

        var contents = table.Slice(handle.Offset, handle.Size);
        var compression = table[handle.Offset + handle.Size];
        var expectedChecksum = Crc32C.Unmask(
            BinaryPrimitives.ReadUInt32LittleEndian(table.Slice(handle.Offset + handle.Size + 1, 4)));
        // The CRC covers the stored (possibly compressed) bytes followed by the compression-type
        // byte, and is checked before any decompression runs.
        if (Crc32C.Compute(contents, compression) != expectedChecksum)
        {
            throw new InvalidDataException("A LevelDB block checksum does not match.");
        }

        return compression switch
        {
            0 => contents.ToArray(),
            1 => SnappyDecode(contents),
            2 => ZstandardDecode(contents),
            _ => throw new InvalidDataException("A LevelDB block uses an unsupported compression type."),
        };
    }

    /// <summary>
    /// Decodes a block into fully expanded keys and values. The last four bytes hold the restart
    /// count, preceded by that many 4-byte restart offsets. Entries are decoded one after another
    /// from the start, so the restart offsets are only skipped.
    /// </summary>
    private static List<BlockEntry> ReadBlockEntries(ReadOnlySpan<byte> block)
    {
        if (block.Length < 4)
        {
            throw new InvalidDataException("A LevelDB block is truncated.");
        }

        var restartCount = BinaryPrimitives.ReadUInt32LittleEndian(block[^4..]);
        if (restartCount > (block.Length - 4) / 4)
        {
            throw new InvalidDataException("A LevelDB block has an invalid restart array.");
        }

        // For a 100-byte block with 2 restarts, entries occupy bytes 0 to 87 and bytes 88 to 99
        // hold the two offsets and the count.
        var entriesEnd = checked(block.Length - ((int)restartCount + 1) * 4);
        var position = 0;
        var previousKey = Array.Empty<byte>();
        var entries = new List<BlockEntry>();

        while (position < entriesEnd)
        {
            var reader = new SpanReader(block[position..entriesEnd]);
            var shared = reader.ReadBoundedInt32();
            var unshared = reader.ReadBoundedInt32();
            var valueLength = reader.ReadBoundedInt32();
            // A key can share at most the full previous key, so the first entry of a block must
            // have shared equal to 0.
            if (shared > previousKey.Length || unshared > MaxKeyBytes || valueLength > MaxValueBytes)
            {
                throw new InvalidDataException("A LevelDB block entry exceeds its safety limits.");
            }

            var keySuffix = reader.Read(unshared);
            var value = reader.Read(valueLength);
            var consumed = reader.Consumed;
            // Consumed counts the three varints plus the key suffix and value, so the position
            // always advances and can never pass the restart array.
            if (consumed <= 0 || position > entriesEnd - consumed)
            {
                throw new InvalidDataException("A LevelDB block entry is invalid.");
            }

            // Keys are prefix-compressed: after "apple", an entry with shared 3 and suffix "ly"
            // rebuilds "apply".
            var key = new byte[checked(shared + unshared)];
            previousKey.AsSpan(0, shared).CopyTo(key);
            keySuffix.CopyTo(key.AsSpan(shared));
            previousKey = key;

            entries.Add(new BlockEntry(key, value.ToArray()));
            if (entries.Count > MaxRecords)
            {
                throw new InvalidDataException("A LevelDB block contains too many entries.");
            }

            position += consumed;
        }

        // The final entry must end exactly where the restart array begins, or the block is
        // rejected.
        if (position != entriesEnd)
        {
            throw new InvalidDataException("A LevelDB block does not end at its restart array.");
        }

        return entries;
    }

    /// <summary>
    /// The last eight bytes of an internal key, read little-endian, hold the sequence number in the
    /// upper 56 bits and the value type in the low byte. A trailer of 0x0A01 means sequence 10,
    /// type 1 (value); type 0 marks a deletion.
    /// </summary>
    private static void ReadInternalRecord(ReadOnlySpan<byte> internalKey, ReadOnlySpan<byte> value, Dictionary<string, VersionedValue> latest)
    {
        if (internalKey.Length < 8)
        {
            throw new InvalidDataException("A LevelDB table contains a short internal key.");
        }

        var trailer = BinaryPrimitives.ReadUInt64LittleEndian(internalKey[^8..]);
        var sequence = trailer >> 8;
        var type = (byte)trailer;
        if (type != 0 && type != 1)
        {
            throw new InvalidDataException("A LevelDB table contains an unknown value type.");
        }

        Store(internalKey[..^8], value, sequence, type == 0, latest);
    }

    /// <summary>
    /// A batch starts with an 8-byte base sequence and a 4-byte entry count. Each entry is a type
    /// byte and a length-prefixed key, and a length-prefixed value follows only for type 1.
    /// </summary>
    private static void ReadWriteBatch(ReadOnlySpan<byte> batch, Dictionary<string, VersionedValue> latest)
    {
        if (batch.Length < 12)
        {
            throw new InvalidDataException("A LevelDB write batch is truncated.");
        }

        var sequence = BinaryPrimitives.ReadUInt64LittleEndian(batch);
        var count = BinaryPrimitives.ReadUInt32LittleEndian(batch[8..]);
        if (count > MaxRecords)
        {
            throw new InvalidDataException("A LevelDB write batch contains too many entries.");
        }

        var reader = new SpanReader(batch[12..]);
        for (uint index = 0; index < count; index++)
        {
            var type = reader.ReadByte();
            var key = reader.ReadLengthPrefixed(MaxKeyBytes);
            var value = type switch
            {
                0 => default(ReadOnlySpan<byte>),
                1 => reader.ReadLengthPrefixed(MaxValueBytes),
                _ => throw new InvalidDataException("A LevelDB write batch contains an unknown value type."),
            };

            // Entry number index receives sequence base + index; this check keeps that sum from
            // wrapping past ulong.MaxValue.
            if (sequence > ulong.MaxValue - index)
            {
                throw new InvalidDataException("A LevelDB write batch sequence overflows.");
            }

            Store(key, value, sequence + index, type == 0, latest);
        }

        // The declared count must consume the batch exactly, so leftover bytes are treated as
        // damage.
        if (!reader.End)
        {
            throw new InvalidDataException("A LevelDB write batch has trailing data.");
        }
    }

    /// <summary>
    /// Records one version of a key if it is at least as new as the stored one. Key and value are
    /// copied into new arrays, so nothing refers to the caller's buffers afterwards.
    /// </summary>
    private static void Store(ReadOnlySpan<byte> key, ReadOnlySpan<byte> value, ulong sequence, bool deleted, Dictionary<string, VersionedValue> latest)
    {
        if (key.IsEmpty || key.Length > MaxKeyBytes || value.Length > MaxValueBytes)
        {
            throw new InvalidDataException("A LevelDB record exceeds its safety limits.");
        }

        // Base64 text is used as the dictionary key because it compares by content, while byte
        // arrays compare by reference.
        var identity = Convert.ToBase64String(key);
        // An older sequence is ignored. On an equal sequence a stored deletion wins: with a
        // deletion at 10, a value at 10 is dropped and a value at 11 replaces it.
        if (latest.TryGetValue(identity, out var existing) &&
            (existing.Sequence > sequence || (existing.Sequence == sequence && existing.Deleted)))
        {
            return;
        }

        latest[identity] = new VersionedValue(identity, key.ToArray(), value.ToArray(), sequence, deleted);
        // The count check runs after insertion, so the entry that crosses the limit is already in
        // the dictionary when the exception is thrown.
        if (latest.Count > MaxRecords)
        {
            throw new InvalidDataException("The LevelDB snapshot contains too many records.");
        }
    }

    /// <summary>
    /// Reassembles logical records from the physical log framing. Each header has a 4-byte masked
    /// CRC, a 2-byte length and a type byte: 1 is a whole record, 2 a first fragment, 3 a middle
    /// one, 4 the last one.
    /// </summary>
    private static List<byte[]> ReadLogRecords(ReadOnlySpan<byte> file)
    {
        var records = new List<byte[]>();
        MemoryStream? fragments = null;
        var position = 0;

        while (position < file.Length)
        {
            // At position 32763, blockOffset is 32763 and only 5 bytes remain, which is too few
            // for a header, so the loop jumps to 32768.
            var blockOffset = position % LogBlockSize;
            var remainingInBlock = LogBlockSize - blockOffset;
            if (remainingInBlock < LogHeaderSize)
            {
                position = Math.Min(file.Length, position + remainingInBlock);
                continue;
            }

            if (file.Length - position < LogHeaderSize)
            {
                break;
            }

            var maskedChecksum = BinaryPrimitives.ReadUInt32LittleEndian(file[position..]);
            var length = BinaryPrimitives.ReadUInt16LittleEndian(file[(position + 4)..]);
            var type = file[position + 6];
            // An all-zero header is treated as block padding, and the rest of the block is
            // skipped.
            if (maskedChecksum == 0 && length == 0 && type == 0)
            {
                position += remainingInBlock;
                continue;
            }

            // A record that runs past its block or past the file ends decoding quietly, keeping
            // the records already complete.
            if (length > remainingInBlock - LogHeaderSize || length > file.Length - position - LogHeaderSize)
            {
                break;
            }

            var payload = file.Slice(position + LogHeaderSize, length);
            var expectedChecksum = Crc32C.Unmask(maskedChecksum);
            // The log CRC covers the type byte first and then the payload.
            if (Crc32C.ComputeWithPrefix(type, payload) != expectedChecksum)
            {
                throw new InvalidDataException("A LevelDB log checksum does not match.");
            }

            position += LogHeaderSize + length;

            switch (type)
            {
                case 1:
                    fragments?.Dispose();
                    fragments = null;
                    records.Add(payload.ToArray());
                    break;
                case 2:
                    fragments?.Dispose();
                    // A first fragment discards any unfinished record and starts a new buffer,
                    // capped initially at MaxLogicalLogRecordBytes.
                    fragments = new MemoryStream(Math.Min(length * 2, MaxLogicalLogRecordBytes));
                    fragments.Write(payload);
                    break;
                case 3:
                    AppendFragment(fragments, payload);
                    break;
                case 4:
                    AppendFragment(fragments, payload);
                    records.Add(fragments!.ToArray());
                    fragments.Dispose();
                    fragments = null;
                    break;
                default:
                    fragments?.Dispose();
                    throw new InvalidDataException("A LevelDB log uses an unsupported record type.");
            }
        }

        // A record whose last fragment never arrived is dropped.
        fragments?.Dispose();
        return records;
    }

    /// <summary>
    /// A null destination means a middle or last fragment came without a first one, which is
    /// rejected like an oversized record.
    /// </summary>
    private static void AppendFragment(MemoryStream? destination, ReadOnlySpan<byte> payload)
    {
        if (destination is null || destination.Length + payload.Length > MaxLogicalLogRecordBytes)
        {
            throw new InvalidDataException("A LevelDB fragmented log record is invalid or too large.");
        }

        destination.Write(payload);
    }

    /// <summary>
    /// Decodes a Snappy-format block. A varint preamble gives the decoded length, which is
    /// allocated once, and the loop then applies literal and copy elements until the output is
    /// full.
    /// </summary>
    private static byte[] SnappyDecode(ReadOnlySpan<byte> compressed)
    {
        var reader = new SpanReader(compressed);
        var decodedLength = reader.ReadBoundedInt32();
        if (decodedLength > MaxBlockBytes)
        {
            throw new InvalidDataException("A Snappy block exceeds the decoded-size safety limit.");
        }

        var output = new byte[decodedLength];
        var position = 0;

        while (!reader.End && position < output.Length)
        {
            var tag = reader.ReadByte();
            var elementType = tag & 3;

            if (elementType == 0)
            {
                // For a literal, tag bits 2 to 7 give the length minus one when below 60. Codes 60
                // to 63 mean that 1 to 4 little-endian bytes hold the length minus one.
                var lengthCode = tag >> 2;
                int literalLength;
                if (lengthCode < 60)
                {
                    literalLength = lengthCode + 1;
                }
                else
                {
                    var lengthBytes = lengthCode - 59;
                    if (lengthBytes < 1 || lengthBytes > 4)
                    {
                        throw new InvalidDataException("A Snappy literal has an invalid length encoding.");
                    }

                    uint encodedLength = 0;
                    for (var index = 0; index < lengthBytes; index++)
                    {
                        encodedLength |= (uint)reader.ReadByte() << (index * 8);
                    }

                    if (encodedLength >= int.MaxValue)
                    {
                        throw new InvalidDataException("A Snappy literal exceeds the supported size.");
                    }

                    literalLength = (int)encodedLength + 1;
                }

                var literal = reader.Read(literalLength);
                if (position > output.Length - literal.Length)
                {
                    throw new InvalidDataException("A Snappy literal exceeds its declared output size.");
                }

                literal.CopyTo(output.AsSpan(position));
                position += literal.Length;
                continue;
            }

            // For element type 1, the length is 4 plus tag bits 2 to 4, and the offset's high
            // three bits come from tag bits 5 to 7 ahead of one extra byte. Tag 0x2D followed by
            // 0x10 gives length 7 and offset 0x110 (272). Types 2 and 3 take a length of 1 to 64
            // from bits 2 to 7 and a 2- or 4-byte offset.
            var copyLength = elementType == 1 ? 4 + ((tag >> 2) & 7) : 1 + (tag >> 2);
            uint copyOffset = elementType switch
            {
                1 => ((tag & 0xE0u) << 3) | reader.ReadByte(),
                2 => reader.ReadUInt16LittleEndian(),
                3 => reader.ReadUInt32LittleEndian(),
                _ => 0u,
            };

            // A copy must look back between 1 and position bytes and must fit in the remaining
            // output.
            if (copyOffset == 0 || copyOffset > position || copyLength > output.Length - position)
            {
                throw new InvalidDataException("A Snappy copy points outside its decoded output.");
            }

            var source = position - checked((int)copyOffset);
            // Copying byte by byte lets a copy overlap its own output: offset 1 with length 5
            // repeats the last byte five times.
            for (var index = 0; index < copyLength; index++)
            {
                output[position++] = output[source + index];
            }
        }

        // Both the output and the input must be used up exactly.
        if (position != output.Length || !reader.End)
        {
            throw new InvalidDataException("A Snappy block does not match its declared output size.");
        }

        return output;
    }

    /// <summary>
    /// Streams the block through ZstdSharp in 64 KiB reads. The size is checked before each write,
    /// so the output never grows past MaxBlockBytes, and library errors are rethrown as
    /// InvalidDataException.
    /// </summary>
    private static byte[] ZstandardDecode(ReadOnlySpan<byte> compressed)
    {
        try
        {
            using var input = new MemoryStream(compressed.ToArray(), false);
            using var decompressor = new DecompressionStream(input, 0, true, true);
            using var output = new MemoryStream(Math.Min(compressed.Length * 4, MaxBlockBytes));
            var buffer = new byte[64 * 1024];
            while (true)
            {
                var read = decompressor.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    break;
                }

                if (output.Length + read > MaxBlockBytes)
                {
                    throw new InvalidDataException("A Zstandard block exceeds the decoded-size safety limit.");
                }

                output.Write(buffer, 0, read);
            }

            return output.ToArray();
        }
        catch (ZstdException exception)
        {
            throw new InvalidDataException("A LevelDB Zstandard block is damaged.", exception);
        }
    }

    /// <summary>
    /// Numbers are zero-padded to at least six digits, so 5 looks up "000005.ldb". Longer numbers
    /// print in full, and the dictionary's comparer makes the match case-insensitive.
    /// </summary>
    private static bool TryGetNumberedFile(Dictionary<string, byte[]> files, long number, string extension, out byte[] contents)
    {
        var name = number.ToString("D6", CultureInfo.InvariantCulture) + extension;
        return files.TryGetValue(name, out contents!);
    }

    /// <summary>
    /// Yields every file whose name is a plain decimal number plus the extension, for example
    /// "000012.log" as 12. NumberStyles.None rejects signs, spaces and other stems.
    /// </summary>
    private static IEnumerable<(long Number, byte[] Contents)> NumberedFiles(Dictionary<string, byte[]> files, string extension)
    {
        foreach (var (name, contents) in files)
        {
            if (!name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (long.TryParse(name[..^extension.Length], NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number >= 0)
            {
                yield return (number, contents);
            }
        }
    }

    private sealed record ManifestState(HashSet<long> ActiveTables, long LogNumber, long PreviousLogNumber);

    /// <summary>
    /// KeyIdentity is the Base64 text of Key, kept so the output can be sorted without re-encoding.
    /// </summary>
    private sealed record VersionedValue(string KeyIdentity, byte[] Key, byte[] Value, ulong Sequence, bool Deleted);

    private readonly record struct BlockHandle(int Offset, int Size);

    private sealed record BlockEntry(byte[] Key, byte[] Value);

    /// <summary>
    /// A forward-only cursor over a span; each read throws InvalidDataException rather than running
    /// past the end. Because it is a struct, callers that need shared progress pass it by ref.
    /// </summary>
    private ref struct SpanReader
    {
        private readonly ReadOnlySpan<byte> _data;
        private int _offset;

        public SpanReader(ReadOnlySpan<byte> data)
        {
            _offset = 0;
            _data = data;
        }

        public readonly bool End => _offset == _data.Length;

        public readonly int Consumed => _offset;

        public byte ReadByte()
        {
            if (_offset >= _data.Length)
            {
                throw new InvalidDataException("A LevelDB value is truncated.");
            }

            return _data[_offset++];
        }

        public ushort ReadUInt16LittleEndian() => BinaryPrimitives.ReadUInt16LittleEndian(Read(2));

        public uint ReadUInt32LittleEndian() => BinaryPrimitives.ReadUInt32LittleEndian(Read(4));

        /// <summary>
        /// Reads a full 64-bit varint and then rejects values above 32 bits.
        /// </summary>
        public uint ReadVarint32()
        {
            var value = ReadVarint64();
            if (value > uint.MaxValue)
            {
                throw new InvalidDataException("A LevelDB varint exceeds 32 bits.");
            }

            return (uint)value;
        }

        /// <summary>
        /// Restricts a varint32 to non-negative int so it can be used directly as a length or
        /// count.
        /// </summary>
        public int ReadBoundedInt32()
        {
            var value = ReadVarint32();
            if (value > int.MaxValue)
            {
                throw new InvalidDataException("A LevelDB length exceeds the supported range.");
            }

            return (int)value;
        }

        /// <summary>
        /// Little-endian base-128: each byte adds seven bits and a set high bit means more follow.
        /// At shift 63 only the lowest bit may be set, so at most ten bytes are read and the value
        /// cannot overflow.
        /// </summary>
        public ulong ReadVarint64()
        {
            ulong result = 0;
            for (var shift = 0; shift < 64; shift += 7)
            {
                var current = ReadByte();
                if (shift == 63 && (current & 0xFE) != 0)
                {
                    throw new InvalidDataException("A LevelDB varint overflows.");
                }

                result |= (ulong)(current & 0x7F) << shift;
                if ((current & 0x80) == 0)
                {
                    return result;
                }
            }

            throw new InvalidDataException("A LevelDB varint is malformed.");
        }

        public ReadOnlySpan<byte> ReadLengthPrefixed(int maximumLength)
        {
            var length = ReadBoundedInt32();
            if (length > maximumLength)
            {
                throw new InvalidDataException("A LevelDB length-prefixed value exceeds its safety limit.");
            }

            return Read(length);
        }

        public ReadOnlySpan<byte> Read(int length)
        {
            // Comparing against _data.Length - length avoids the overflow that _offset + length
            // could cause.
            if (length < 0 || _offset > _data.Length - length)
            {
                throw new InvalidDataException("A LevelDB value is truncated.");
            }

            var slice = _data.Slice(_offset, length);
            _offset += length;
            return slice;
        }
    }

    /// <summary>
    /// CRC-32C with the reflected Castagnoli polynomial, a one-byte type mixed in before or after
    /// the data, and LevelDB's stored-value masking undone by Unmask.
    /// </summary>
    private static class Crc32C
    {
        private const uint MaskDelta = 0xa282ead8u;

        private static readonly uint[] Table = CreateTable();

        /// <summary>
        /// Runs the data first and then the trailing byte, matching the table-block layout of
        /// contents followed by the compression type.
        /// </summary>
        public static uint Compute(ReadOnlySpan<byte> data, byte suffix)
        {
            var crc = uint.MaxValue;
            crc = Update(crc, data);
            Span<byte> suffixBytes = stackalloc byte[1];
            suffixBytes[0] = suffix;
            crc = Update(crc, suffixBytes);
            return ~crc;
        }

        /// <summary>
        /// Runs the type byte first and then the payload, matching the log-record checksum.
        /// </summary>
        public static uint ComputeWithPrefix(byte prefix, ReadOnlySpan<byte> data)
        {
            var crc = uint.MaxValue;
            Span<byte> prefixBytes = stackalloc byte[1];
            prefixBytes[0] = prefix;
            crc = Update(crc, prefixBytes);
            crc = Update(crc, data);
            return ~crc;
        }

        /// <summary>
        /// Subtracts the mask delta and rotates right by 17 bits to recover the plain CRC from the
        /// stored value.
        /// </summary>
        public static uint Unmask(uint masked)
        {
            var rotated = masked - MaskDelta;
            return (rotated >> 17) | (rotated << 15);
        }

        private static uint Update(uint crc, ReadOnlySpan<byte> data)
        {
            foreach (var current in data)
            {
                crc = Table[(crc ^ current) & 0xFF] ^ (crc >> 8);
            }

            return crc;
        }

        /// <summary>
        /// Builds the byte-wise lookup table by running eight shift-and-xor steps for each possible
        /// byte value.
        /// </summary>
        private static uint[] CreateTable()
        {
            var table = new uint[256];
            for (uint index = 0; index < table.Length; index++)
            {
                var value = index;
                for (var bit = 0; bit < 8; bit++)
                {
                    value = (value & 1u) == 0 ? value >> 1 : (value >> 1) ^ 0x82F63B78u;
                }

                table[index] = value;
            }

            return table;
        }
    }
}
