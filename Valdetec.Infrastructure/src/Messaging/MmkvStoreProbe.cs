namespace Valdetec.Infrastructure.Messaging;

using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Valdetec.Core.Catalog;
using Valdetec.Core.Files;
using Valdetec.Core.Messaging;

/// <summary>
/// Probes complete container-local key-value stores without copying values,
/// executing package code, or invoking a messenger recovery parser.
/// </summary>
internal sealed class MmkvStoreProbe
{
    /// <summary>MMKV's little-endian size holder preceding the actual data.</summary>
    private const int DataHeaderBytes = 4;

    /// <summary>MMKV's fixed 32-byte little-endian meta-file header.</summary>
    private const int MetaHeaderBytes = 32;

    /// <summary>Version-2 random IV location.</summary>
    private const int RandomIvOffset = 12;

    /// <summary>MMKV random IV is authenticated metadata, not a value sample.</summary>
    private const int RandomIvBytes = 16;

    /// <summary>Version-3 actual encoded size occupies this offset.</summary>
    private const int ActualSizeOffset = 28;

    /// <summary>Random IV was introduced by MMKV file-format version 2.</summary>
    private const uint RandomIvVersion = 2;

    /// <summary>Actual-size providers cannot be inferred reliably before version 3.</summary>
    private const uint ActualSizeVersion = 3;

    /// <summary>First MMKV file-format version whose header is not accepted.</summary>
    private const uint VersionHolder = 7;

    /// <summary>Bounded streaming buffer.</summary>
    private const int BufferBytes = 64 * 1024;

    /// <summary>
    /// MMKV keys are short strings. This implementation ceiling also guards against
    /// absurd structural varints in untrusted inputs.
    /// </summary>
    private const uint MaximumStructuralKeyBytes = 64 * 1024;

    private static readonly uint[] CrcTable = BuildCrcTable();
    private readonly IBackupCatalog catalog;
    private readonly IBackupFileSystem files;

    /// <summary>
    /// Initializes the probe with an existing verified catalog and container filesystem.
    /// </summary>
    /// <param name="catalog">Hash-verified source catalog.</param>
    /// <param name="files">Verified container filesystem.</param>
    public MmkvStoreProbe(IBackupCatalog catalog, IBackupFileSystem files)
    {
        this.catalog = catalog;
        this.files = files;
    }

    /// <summary>
    /// Finds adjacent MMKV data/meta files in messenger-owned containers and returns
    /// structural integrity, provider-state and bounded framing facts for each complete pair.
    /// </summary>
    /// <param name="containers">Messenger-owned containers.</param>
    /// <param name="cancellationToken">Cancellation observed between catalog and filesystem operations.</param>
    /// <returns>One immutable fact set per discovered MMKV map; values are never returned.</returns>
    public async Task<IReadOnlyList<MmkvStoreFacts>> ProbeContainersAsync(
        IReadOnlyList<MessengerContainer> containers,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(containers);
        // Matching is ordinal, so domains differing only in case stay distinct.
        HashSet<string> domains = containers
            .Select(container => container.Domain)
            .ToHashSet(StringComparer.Ordinal);
        // A bounded full-text candidate set avoids one SQL round trip per possible row.
        // Exact directory/domain/suffix predicates make raw rows untrusted until revalidated.
        BackupEntry[] dataFiles = (await catalog.SearchAsync(
                "mmkv",
                new SearchOptions(Kind: NodeKind.File, Limit: 5000),
                cancellationToken).ConfigureAwait(false))
            .Where(entry => domains.Contains(entry.Domain)
                && entry.RelativePath.Contains("mmkv", StringComparison.OrdinalIgnoreCase)
                && !entry.RelativePath.EndsWith(".crc", StringComparison.Ordinal))
            .OrderBy(entry => entry.Domain, StringComparer.Ordinal)
            .ThenBy(entry => entry.RelativePath, StringComparer.Ordinal)
            .ToArray();
        List<MmkvStoreFacts> results = new(dataFiles.Length);

        foreach (BackupEntry data in dataFiles)
        {
            // The meta file must sit beside the data file under the same domain, with ".crc"
            // appended exactly.
            BackupEntry? meta = await catalog.FindAsync(
                    data.Domain,
                    data.RelativePath + ".crc",
                    cancellationToken)
                .ConfigureAwait(false);
            if (meta is null)
            {
                // A data file with no meta file produces no entry at all.
                continue;
            }
            results.Add(await ProbePairAsync(data, meta, cancellationToken).ConfigureAwait(false));
        }
        return results;
    }

    /// <summary>
    /// Streams one MMKV pair. Raw key records stay confined to this method because
    /// their values are provider-owned and may be encrypted; only aggregate framing
    /// facts leave the probe.
    /// </summary>
    private async Task<MmkvStoreFacts> ProbePairAsync(
        BackupEntry dataEntry,
        BackupEntry metaEntry,
        CancellationToken cancellationToken)
    {
        // Both streams are disposed when the method returns, on every path.
        await using Stream data = await files.OpenReadAsync(dataEntry, cancellationToken)
            .ConfigureAwait(false);
        await using Stream meta = await files.OpenReadAsync(metaEntry, cancellationToken)
            .ConfigureAwait(false);

        byte[] metaHeader = new byte[MetaHeaderBytes];
        byte[] dataHeader = new byte[DataHeaderBytes];
        if (!await ReadExactAsync(meta, metaHeader, cancellationToken).ConfigureAwait(false)
            || !await ReadExactAsync(data, dataHeader, cancellationToken).ConfigureAwait(false))
        {
            // A short header in either file reports zero for version and sizes, since neither was
            // read.
            return new(false, MmkvFramingState.InvalidHeader, false, 0, 0, 0);
        }

        uint expectedCrc = BinaryPrimitives.ReadUInt32LittleEndian(metaHeader);
        uint version = BinaryPrimitives.ReadUInt32LittleEndian(metaHeader.AsSpan(4));
        uint storedSize = BinaryPrimitives.ReadUInt32LittleEndian(dataHeader);
        // From version 3 the size comes from the meta header at offset 28, and the data file's own
        // holder is ignored. Earlier versions use the holder. A version-3 meta value of 200 with a
        // holder of 300 gives actualSize 200.
        uint actualSize = version >= ActualSizeVersion
            ? BinaryPrimitives.ReadUInt32LittleEndian(metaHeader.AsSpan(ActualSizeOffset, 4))
            : storedSize;
        // Versions 7 and above stop here as InvalidHeader, as does a data file shorter than the
        // 4-byte holder plus actualSize. For example, actualSize 1024 needs a data length of at
        // least 1028. This check lets the CRC pass read actualSize bytes without reaching end of
        // stream.
        bool actualSizeDerivable = version < VersionHolder
            && data.Length - DataHeaderBytes >= actualSize;
        // An IV of all zero bytes, or a version below 2, reports no encryption metadata.
        bool hasEncryptionMetadata = version >= RandomIvVersion
            && metaHeader.AsSpan(RandomIvOffset, RandomIvBytes).ContainsAnyExcept((byte)0);
        if (!actualSizeDerivable)
        {
            // Version and actualSize are still reported, so a rejected header shows the values
            // that caused it.
            return new(
                false,
                MmkvFramingState.InvalidHeader,
                hasEncryptionMetadata,
                version,
                actualSize,
                0);
        }

        bool crcValid = await ComputeCrc32Async(data, actualSize, cancellationToken)
            .ConfigureAwait(false) == expectedCrc;
        // With actualSize 0 no bytes are hashed and the computed CRC is 0, so CrcValid is true
        // only when the stored CRC is 0. The state is Empty either way, and no framing is
        // attempted.
        if (!crcValid || actualSize == 0)
        {
            return new(
                crcValid,
                actualSize == 0 ? MmkvFramingState.Empty : MmkvFramingState.InvalidCrc,
                hasEncryptionMetadata,
                version,
                actualSize,
                0);
        }

        // The CRC pass left the stream at the end of the data, so framing must restart right after
        // the 4-byte holder.
        data.Position = DataHeaderBytes;
        (MmkvFramingState framing, long pairs, MmkvValueFamilyFacts values) =
            await InspectPlainMapFramingAsync(data, actualSize, cancellationToken).ConfigureAwait(false);
        return new(crcValid, framing, hasEncryptionMetadata, version, actualSize, pairs, values);
    }

    /// <summary>
    /// Computes MMKV's protobuf CRC without retaining any decoded value bytes.
    /// </summary>
    private static async Task<uint> ComputeCrc32Async(
        Stream data,
        uint actualSize,
        CancellationToken cancellationToken)
    {
        // A short file is ordinary corrupt input, not a library exception to log upstream.
        data.Position = DataHeaderBytes;
        uint crc = uint.MaxValue;
        byte[] buffer = new byte[BufferBytes];
        long remaining = actualSize;
        while (remaining > 0)
        {
            // Math.Min caps each read at the 64 KiB buffer, so the int cast cannot overflow.
            int read = await data.ReadAsync(
                    buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)),
                    cancellationToken)
                .ConfigureAwait(false);
            if (read == 0)
            {
                // Ending early reports a CRC of 0 instead of throwing. ProbePairAsync calls this
                // only after checking the file length.
                return 0;
            }
            crc = UpdateCrc32(crc, buffer.AsSpan(0, read));
            remaining -= read;
        }
        return crc ^ uint.MaxValue;
    }

    /// <summary>
    /// Traverses protobuf key/value records as lengths only. Unknown varint fields are
    /// surfaced as invalid framing rather than guessed through. Plaintext detection and
    /// CRC check keep noncanonical but CRC-valid producer encodings readable.
    /// </summary>
    private static async Task<(MmkvFramingState Framing, long Pairs, MmkvValueFamilyFacts Values)>
        InspectPlainMapFramingAsync(
        Stream data,
        uint actualSize,
        CancellationToken cancellationToken)
    {
        long end = DataHeaderBytes + actualSize;
        (bool sizeOk, _) = await ReadVarint32Async(data, end, cancellationToken).ConfigureAwait(false);
        if (!sizeOk)
        {
            return (MmkvFramingState.InvalidSizeHolder, 0, default);
        }

        long pairs = 0;
        MmkvValueFamilyCounter valueFamilies = new();
        while (data.Position < end)
        {
            (bool keyOk, uint keyLength) = await ReadVarint32Async(data, end, cancellationToken)
                .ConfigureAwait(false);
            // Keys must be non-empty, within the 64 KiB ceiling and inside end. A zero-length key
            // is invalid framing, while zero-length values are accepted below.
            if (!keyOk || keyLength == 0 || keyLength > MaximumStructuralKeyBytes
                || keyLength > end - data.Position)
            {
                // Partial results keep the pairs and value families counted before the failing
                // record.
                return (MmkvFramingState.InvalidKeyLength, pairs, valueFamilies.ToFacts());
            }
            // Key bytes are skipped by seeking and never read.
            data.Position += keyLength;

            (bool valueOk, uint valueLength) = await ReadVarint32Async(data, end, cancellationToken)
                .ConfigureAwait(false);
            if (!valueOk || valueLength > end - data.Position)
            {
                return (MmkvFramingState.InvalidValueLength, pairs, valueFamilies.ToFacts());
            }
            // ClassifyValueAsync always leaves the position at the end of this value, which the
            // next key read relies on.
            await ClassifyValueAsync(data, valueLength, valueFamilies, cancellationToken).ConfigureAwait(false);
            pairs++;
        }

        return data.Position == end
            ? (MmkvFramingState.PlainMap, pairs, valueFamilies.ToFacts())
            : (MmkvFramingState.TrailingBytes, pairs, valueFamilies.ToFacts());
    }

    /// <summary>
    /// Classifies at most a bounded 16 MiB prefix. Values of any size still contribute
    /// family counts; only those within the bound are inspected for schemas.
    /// </summary>
    private static async Task ClassifyValueAsync(
        Stream data,
        uint valueLength,
        MmkvValueFamilyCounter families,
        CancellationToken cancellationToken)
    {
        long valueStart = data.Position;
        // Only the first 16 MiB of a value is read into memory. For a 20 MiB value the sample is
        // 16 MiB, and the seek below skips the rest.
        int sampleLength = checked((int)Math.Min(valueLength, 16u * 1024 * 1024));
        byte[] sample = new byte[sampleLength];
        try
        {
            // Empty values and values that end early both count as Binary. The position still
            // moves past the declared length.
            if (sampleLength == 0
                || !await ReadExactAsync(data, sample, cancellationToken).ConfigureAwait(false))
            {
                data.Position = valueStart + valueLength;
                families.Binary++;
                return;
            }
            // The seek happens before classification, so the stream sits at the next record
            // whichever branch runs, including values longer than the sample.
            data.Position = valueStart + valueLength;
            ReadOnlySpan<byte> value = sample;
            if (!TryUnwrapLengthDelimited(value, valueLength, out ReadOnlySpan<byte> payload))
            {
                payload = value;
            }
            // Only leading whitespace is dropped, so a signature or opening bracket after
            // indentation is still recognised.
            payload = TrimAsciiWhitespace(payload);
            if (payload.StartsWith("bplist00"u8))
            {
                families.BinaryPlist++;
                // At or below 16 MiB the sample is the whole value, so only complete values reach
                // the schema inspectors. Larger values are counted by family only.
                if (valueLength <= 16u * 1024 * 1024)
                {
                    families.InspectBinaryPlist(payload);
                }
            }
            else if (!payload.IsEmpty && payload[0] == (byte)'{')
            {
                families.JsonObject++;
                if (valueLength <= 16u * 1024 * 1024)
                {
                    families.InspectJson(payload);
                }
            }
            else if (!payload.IsEmpty && payload[0] == (byte)'[')
            {
                families.JsonArray++;
                if (valueLength <= 16u * 1024 * 1024)
                {
                    families.InspectJson(payload);
                }
            }
            else if (!payload.IsEmpty && IsUtf8Text(payload))
            {
                families.Utf8Text++;
            }
            else
            {
                families.Binary++;
            }
        }
        finally
        {
            // The sample holds raw value bytes, so it is wiped on every exit path, including
            // exceptions and cancellation.
            CryptographicOperations.ZeroMemory(sample);
        }
    }

    /// <summary>
    /// Decodes only the MMKV-owned length delimiter needed before signature detection;
    /// value bytes themselves are never copied or materialized.
    /// </summary>
    private static bool TryUnwrapLengthDelimited(
        ReadOnlySpan<byte> sample,
        uint totalValueLength,
        out ReadOnlySpan<byte> payload)
    {
        payload = default;
        uint delimitedLength = 0;
        for (int index = 0, shift = 0; index < sample.Length && shift < 35; index++, shift += 7)
        {
            byte value = sample[index];
            // The fifth byte (shift 28) may carry only 4 bits, so the result fits in 32 bits. That
            // byte also cannot set the continuation bit, so a varint longer than five bytes is
            // rejected.
            if (shift == 28 && (value & 0xF0) != 0)
            {
                return false;
            }
            delimitedLength |= (uint)(value & 0x7F) << shift;
            if ((value & 0x80) == 0)
            {
                uint delimiterSize = checked((uint)(index + 1));
                // The value is unwrapped only when the delimiter and its payload exactly fill the
                // whole value. A 6-byte value starting 0x05 has a 1-byte delimiter and 5 == 6 - 1,
                // so the payload is the remaining 5 bytes. The sample is never longer than the
                // value, so the subtraction cannot wrap.
                if (delimitedLength != totalValueLength - delimiterSize
                    || delimiterSize > sample.Length)
                {
                    return false;
                }
                payload = sample[(index + 1)..];
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Strips TAB, LF, CR and space from the start only.
    /// </summary>
    private static ReadOnlySpan<byte> TrimAsciiWhitespace(ReadOnlySpan<byte> value)
    {
        int start = 0;
        while (start < value.Length
            && value[start]
            is 0x09 or 0x0A or 0x0D or 0x20)
        {
            start++;
        }
        return value[start..];
    }

    /// <remarks>
    /// A fixed-width UTF-16 heuristic is deliberately not applied: all-even and mostly-zero
    /// arbitrary byte arrays are valid under it and do not prove provider text. Valid UTF-8 is
    /// limited to 1% ordinary control bytes plus TAB/LF/CR so binary tags and length prefixes
    /// are not promoted into readable text.
    /// </remarks>
    private static bool IsUtf8Text(ReadOnlySpan<byte> value)
    {
        try
        {
            // The strict decoder throws on any invalid UTF-8 sequence, which means the value is
            // not text. The count itself is discarded.
            new UTF8Encoding(false, true).GetCharCount(value);
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
        int controls = 0;
        foreach (byte scalarByte in value)
        {
            if (scalarByte < 0x20 && scalarByte != 0x09 && scalarByte != 0x0D && scalarByte != 0x0A)
            {
                controls++;
            }
        }
        // At most one control byte per 100 bytes is allowed, with a floor of one. So 250 bytes
        // allow 2 controls and 50 bytes allow 1. DEL (0x7F) is not counted.
        return controls <= Math.Max(1, value.Length / 100);
    }

    private static async Task<(bool Valid, uint Value)> ReadVarint32Async(
        Stream stream,
        long end,
        CancellationToken cancellationToken)
    {
        uint value = 0;
        for (int shift = 0; shift < 35 && stream.Position < end; shift += 7)
        {
            int b = await ReadByteAsync(stream, cancellationToken).ConfigureAwait(false);
            // Same five-byte, 32-bit limit as TryUnwrapLengthDelimited. A varint cut off by end,
            // or by end of stream, yields (false, 0).
            if (b < 0 || shift == 28 && (b & 0xF0) != 0)
            {
                return default;
            }
            value |= (uint)((b & 0x7F) << shift);
            if ((b & 0x80) == 0)
            {
                return (true, value);
            }
        }
        return default;
    }

    private static async Task<int> ReadByteAsync(Stream stream, CancellationToken cancellationToken)
    {
        byte[] value = new byte[1];
        return await stream.ReadAsync(value, cancellationToken).ConfigureAwait(false) == 1
            ? value[0]
            : -1;
    }

    private static async Task<bool> ReadExactAsync(
        Stream stream,
        Memory<byte> destination,
        CancellationToken cancellationToken)
    {
        // Returns false when the stream ends before destination is full. Bytes read so far stay in
        // destination.
        int offset = 0;
        while (offset < destination.Length)
        {
            int read = await stream.ReadAsync(destination[offset..], cancellationToken)
                .ConfigureAwait(false);
            if (read == 0)
            {
                return false;
            }
            offset += read;
        }
        return true;
    }

    private static uint UpdateCrc32(uint crc, ReadOnlySpan<byte> bytes)
    {
        foreach (byte value in bytes)
        {
            // This is the standard reflected CRC-32 (polynomial 0xEDB88320, as in zlib).
            // ComputeCrc32Async starts it at all ones and inverts it at the end.
            crc = CrcTable[(int)(crc ^ value) & byte.MaxValue] ^ (crc >> 8);
        }
        return crc;
    }

    private static uint[] BuildCrcTable()
    {
        uint[] table = new uint[byte.MaxValue + 1];
        for (uint index = 0; index < table.Length; index++)
        {
            uint value = index;
            for (int bit = 0; bit < 8; bit++)
            {
                value = (value & 1) == 0 ? value >> 1 : 0xEDB88320 ^ (value >> 1);
            }
            table[index] = value;
        }
        return table;
    }
}

/// <summary>
/// Immutable, value-free MMKV file facts.
/// </summary>
/// <param name="CrcValid">Whether the stored protobuf CRC matched the data.</param>
/// <param name="FramingState">Structural framing conclusion.</param>
/// <param name="HasEncryptionMetadata">A version-2 random IV is populated.</param>
/// <param name="Version">MMKV file-format version.</param>
/// <param name="ActualSize">Provider-reported encoded data size.</param>
/// <param name="FramedPairCount">Complete records framed before stopping.</param>
/// <param name="ValueFamilies">Complete value container/schema analysis.</param>
internal sealed record MmkvStoreFacts(
    bool CrcValid,
    MmkvFramingState FramingState,
    bool HasEncryptionMetadata,
    uint Version,
    uint ActualSize,
    long FramedPairCount,
    MmkvValueFamilyFacts ValueFamilies = default)
{
    /// <summary>True when the map is empty or framing completed exactly over a CRC-valid plaintext protobuf map.</summary>
    public bool PlainMapFraming => FramingState
        is MmkvFramingState.Empty or MmkvFramingState.PlainMap;
}
