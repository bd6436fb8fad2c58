using System.Buffers.Binary;
using System.Text;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Makes a voice message Windows can play, without installing anything. A message stored in CAF is unwrapped and
/// handed on in a form Windows decodes: AMR as a `.amr` stream behind its magic, AAC as an ADTS stream built from the
/// packet table. Opus and other sounds are rejected with a reason rather than played in the wrong shape.
/// </summary>
public static class AudioClipFormat
{
    /// <summary>Whether the clip name, or the backup's MIME type, says this is sound rather than another kind of file.</summary>
    public static bool IsAudio(string? mimeType, string? name)
    {
        if (mimeType?.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) is true)
        {
            return true;
        }

        return Path.GetExtension(name ?? string.Empty).ToUpperInvariant() is ".CAF" or ".AMR" or ".M4A" or ".AAC"
            or ".MP3" or ".WAV" or ".OPUS";
    }

    /// <summary>
    /// Turns a voice message's bytes into something the player can decode: CAF unwrapped to its raw format, anything
    /// else left alone, an honest reason when the sound inside is one Windows does not carry.
    /// </summary>
    public static Prepared Prepare(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // Only CAF is unwrapped. Anything shorter than its 8-byte file header, or not starting
        // with "caff", goes to the player unchanged.
        if (bytes.Length < 8 || !bytes.AsSpan(0, 4).SequenceEqual("caff"u8))
        {
            return new Prepared(bytes, null);
        }

        CafAudio? caf = ReadCaf(bytes);
        if (caf is null)
        {
            return new Prepared(null, Unreadable);
        }

        // CAF format ids are four ASCII characters padded with spaces, so AAC matches only as "aac
        // " with the trailing space. Trim is only for the message.
        return caf.FormatId switch
        {
            "samr" => AmrFile(AmrMagic, caf),
            "sawb" => AmrFile(AmrWideMagic, caf),
            "aac " => AdtsFile(caf),
            "opus" => new Prepared(null,
                "Windows can't play this voice message's sound (Opus). " + OtherApp),
            _ => new Prepared(null,
                "Windows can't play this recording's sound (" + caf.FormatId.Trim() + "). " + OtherApp),
        };
    }

    private const string OtherApp = "Open it in another app.";
    private const string Unreadable = "This recording's file can't be read here. " + OtherApp;
    private static readonly byte[] AmrMagic = Encoding.ASCII.GetBytes("#!AMR\n");
    private static readonly byte[] AmrWideMagic = Encoding.ASCII.GetBytes("#!AMR-WB\n");

    /// <summary>AAC sample-rate indexes, for an ADTS header, when the configuration carries the rate literally.</summary>
    private static readonly int[] AdtsRates = [96_000, 88_200, 64_000, 48_000, 44_100, 32_000, 24_000, 22_050,
        16_000, 12_000, 11_025, 8_000, 7_350];

    /// <summary>
    /// The stored sound is already AMR-NB or AMR-WB; only the file magic in front of it is added.
    /// </summary>
    private static Prepared AmrFile(byte[] magic, CafAudio caf)
    {
        byte[] file = new byte[magic.Length + caf.Data.Length];
        magic.CopyTo(file, 0);
        caf.Data.CopyTo(file.AsMemory(magic.Length));
        return new Prepared(file, null);
    }

    /// <summary>
    /// The stored sound is what its decoder specific information says it is: AAC behind a sync word, one 7-byte
    /// header per packet the packet table records.
    /// </summary>
    private static Prepared AdtsFile(CafAudio caf)
    {
        if (AudioSpecificConfig(caf.Cookie) is not { } asc || caf.PacketSizes is not { Count: > 0 } sizes)
        {
            return new Prepared(null, "This voice message's sound has no setup Windows can use. " + OtherApp);
        }

        ReadOnlySpan<byte> h = asc.Span;
        // The first two configuration bytes hold 5 bits of object type, 4 of frequency index and 4
        // of channels. For example, 0x12 0x10 gives type 2, index 4 (44,100 Hz) and 2 channels.
        int objectType = h[0] >> 3;                       // 5 bits
        int freqIndex = ((h[0] & 0x07) << 1) | (h[1] >> 7);
        int channels = (h[1] >> 3) & 0x0F;
        if (freqIndex == 15)                              // the escaped form: look the rate up from the CAF header instead
        {
            // A rate missing from the table gives -1, which the range check below turns away.
            freqIndex = Array.IndexOf(AdtsRates, (int)Math.Round(caf.SampleRate));
        }

        // ADTS stores the profile as objectType - 1 in 2 bits and the channels in 3 bits, which is
        // where these ranges come from.
        if (objectType is < 1 or > 4 || freqIndex is < 0 or > 12 || channels is < 1 or > 7)
        {
            return new Prepared(null,
                "This voice message's sound is in a kind of AAC Windows can't play here. " + OtherApp);
        }

        // The capacity is the sound plus one 7-byte header per packet.
        using var stream = new MemoryStream(caf.Data.Length + (sizes.Count * 7));
        int at = 0;
        foreach (int size in sizes)
        {
            // The ADTS frame length is 13 bits, so header plus packet may be at most 0x1FFF bytes.
            if (size <= 0 || at + size > caf.Data.Length || size + 7 > 0x1FFF)
            {
                break;                                       // a table that does not fit is cut, not guessed past
            }

            int frame = size + 7;
            // 0xFFF1 is the sync word for MPEG-4 with no CRC, so the header stays 7 bytes. The
            // frame length is split 2/8/3 bits over the next bytes, and 0x7FF fills the buffer
            // fullness. For a 200-byte packet, frame 207 gives 0x00, 0x19 and 0xFF.
            stream.Write([0xFF, 0xF1,
                (byte)(((objectType - 1) << 6) | (freqIndex << 2) | (channels >> 2)),
                (byte)(((channels & 3) << 6) | (frame >> 11)),
                (byte)((frame >> 3) & 0xFF),
                (byte)(((frame & 7) << 5) | 0x1F),
                0xFC]);
            stream.Write(caf.Data.Span.Slice(at, size));
            at += size;
        }

        // An empty stream means even the first packet was rejected.
        return stream.Length == 0 ? new Prepared(null, Unreadable) : new Prepared(stream.ToArray(), null);
    }

    /// <summary>
    /// The AAC configuration record inside an MP4 elementary stream descriptor (kuki). Returns null when the
    /// descriptor is absent or cut.
    /// </summary>
    private static ReadOnlyMemory<byte>? AudioSpecificConfig(ReadOnlyMemory<byte> cookie)
    {
        ReadOnlySpan<byte> d = cookie.Span;
        int at = 0;
        while (at < d.Length)
        {
            byte tag = d[at++];
            int length = 0;
            // For example, 0x80 0x80 0x80 0x22 reads as length 34.
            for (int _ = 0; _ < 4 && at < d.Length; _++)     // class length: seven bits a byte, high bit continues
            {
                byte b = d[at++];
                length = (length << 7) | (b & 0x7F);
                if ((b & 0x80) == 0)
                {
                    break;
                }
            }

            switch (tag)
            {
                // After the 2-byte id and the flags byte come the dependency id (2), the URL
                // (length byte plus text) and the OCR id (2), each only if its bit is set. The
                // nested descriptors are read next rather than skipped.
                case 0x03: // descriptor: id, flags, then the optional fields those bits announce
                    if (at + 3 > d.Length)
                    {
                        return null;
                    }

                    byte flags = d[at + 2];
                    at += 3;
                    at += (flags & 0x80) != 0 ? 2 : 0;
                    at += ((flags & 0x40) != 0 && at < d.Length) ? 1 + d[at] : 0;
                    at += (flags & 0x20) != 0 ? 2 : 0;
                    break;
                case 0x04: // decoder configuration: thirteen fixed bytes, then the decoder specific information
                    // The thirteen bytes are object type, stream type, 3 of buffer size, and 4
                    // each of maximum and average bitrate.
                    at += 13;
                    break;
                case 0x05: // the decoder specific information itself
                    // Fewer than two bytes cannot hold the fields AdtsFile reads.
                    return length >= 2 && at + length <= d.Length ? cookie.Slice(at, length) : (ReadOnlyMemory<byte>?)null;
                default:
                    at += length;
                    break;
            }
        }

        return null;
    }

    private static CafAudio? ReadCaf(byte[] bytes)
    {
        string? formatId = null;
        double sampleRate = 0;
        uint flags = 0;
        var cookie = ReadOnlyMemory<byte>.Empty;
        ReadOnlyMemory<byte>? data = null;
        ReadOnlyMemory<byte>? packetTable = null;

        // Each chunk is a 4-byte type, an 8-byte signed big-endian size, then its body.
        long at = 8;                                          // file type, version, flags
        while (at + 12 <= bytes.Length)
        {
            string type = Encoding.ASCII.GetString(bytes, (int)at, 4);
            long size = BinaryPrimitives.ReadInt64BigEndian(bytes.AsSpan((int)at + 4, 8));
            long start = at + 12;
            if (size < 0 || start + size > bytes.Length)
            {
                // Any other chunk that runs past the end makes the whole file unreadable.
                if (type != "data")
                {
                    return null;
                }

                size = bytes.Length - start;                   // a data chunk of unknown size runs to the end of the file
            }

            var chunk = new ReadOnlyMemory<byte>(bytes, (int)start, (int)size);
            switch (type)
            {
                case "desc": // sample rate, format id, format flags
                    if (size < 32)
                    {
                        break;
                    }

                    sampleRate = BinaryPrimitives.ReadDoubleBigEndian(chunk.Span);
                    formatId = Encoding.ASCII.GetString(chunk.Span.Slice(8, 4));
                    // Offset 20 holds frames per packet. Zero there means the packet table also
                    // records each packet's frame count.
                    flags = BinaryPrimitives.ReadUInt32BigEndian(chunk.Span[20..]);
                    break;
                case "kuki":
                    cookie = chunk;
                    break;
                case "data":  // 4 bytes of edit count, then the sound itself
                    if (size >= 4)
                    {
                        data = chunk[4..];
                    }

                    break;
                case "pakt":
                    // The table needs its 24-byte header: packet count, valid frames, priming and
                    // remainder frames.
                    if (size >= 24)
                    {
                        packetTable = chunk;
                    }

                    break;
            }

            // Chunks follow each other with no padding.
            at = start + size;
        }

        // A missing pakt is allowed here, but AdtsFile then refuses AAC.
        return formatId is null || data is null ? null : new CafAudio(
            formatId, sampleRate, cookie, data.Value,
            packetTable is { } table ? PacketSizes(table.Span, flags == 0) : null);
    }

    /// <summary>
    /// Bytes per packet from a CAF packet table: an 8-byte packet count, sixteen bytes more of frame counts, then per
    /// packet its byte size and, when frames vary, its frame count.
    /// </summary>
    private static List<int>? PacketSizes(ReadOnlySpan<byte> table, bool variableFrames)
    {
        long count = BinaryPrimitives.ReadInt64BigEndian(table);
        // An absurd count counts as a broken table.
        if (count is < 0 or > 10_000_000)
        {
            return null;
        }

        // The capacity is capped so that a large claimed count does not allocate up front.
        var sizes = new List<int>((int)Math.Min(count, 100_000));
        int at = 24;
        for (long i = 0; i < count; i++)
        {
            int size;
            if (ReadVariableLength(table, ref at) is not { } bytes)
            {
                return null;
            }

            size = bytes;
            // The frame count is only stepped over.
            if (variableFrames && ReadVariableLength(table, ref at) is null)
            {
                return null;
            }

            sizes.Add(size);
        }

        return sizes;
    }

    /// <summary>
    /// A packet-table integer, which is the MP4 class length in another coat: seven bits a byte, the high bit saying
    /// another follows, at most five bytes.
    /// </summary>
    internal static int? ReadVariableLength(ReadOnlySpan<byte> table, ref int at)
    {
        int value = 0;
        // Each byte adds 7 bits, so 0x81 0x00 is 128. A sixth continuation byte gives null.
        for (int i = 0; i < 5; i++)
        {
            if (at >= table.Length)
            {
                return null;
            }

            byte b = table[at++];
            value = (value << 7) | (b & 0x7F);
            if ((b & 0x80) == 0)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// The bytes Windows should be handed in place of a message's own: <see cref="Audio"/>, or none at all with
    /// <see cref="Problem"/> as the reason to show instead.
    /// </summary>
    public sealed record Prepared(byte[]? Audio, string? Problem);

    /// <summary>
    /// The CAF parts a voice message needs.
    /// </summary>
    private sealed record CafAudio(string FormatId, double SampleRate, ReadOnlyMemory<byte> Cookie,
        ReadOnlyMemory<byte> Data, List<int>? PacketSizes);
}
