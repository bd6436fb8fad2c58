namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Splits a raw HEVC elementary stream into its start-code-delimited NAL units and reads
/// their header fields.
/// </summary>
internal static class HevcNalUnit
{
    public const int VideoParameterSet = 32;
    public const int SequenceParameterSet = 33;
    public const int PictureParameterSet = 34;
    public const int AccessUnitDelimiter = 35;
    public const int EndOfSequence = 36;
    public const int EndOfBitstream = 37;
    public const int FillerData = 38;
    public const int PrefixSei = 39;
    public const int SuffixSei = 40;

    /// <summary>The 6 bit nal_unit_type in bits 1..6 of the first header byte.</summary>
    public static int Type(ReadOnlySpan<byte> nalUnit) => (nalUnit[0] >> 1) & 0x3F;

    /// <summary>The six bit nuh_layer_id, assembled across the end of byte zero and byte one.</summary>
    public static int LayerId(ReadOnlySpan<byte> nalUnit) => ((nalUnit[0] & 1) << 5) | (nalUnit[1] >> 3);

    /// <summary>Whether a NAL unit type is an intra random access point slice (BLA, IDR or CRA).</summary>
    public static bool IsRandomAccessSlice(int type) => type is >= 16 and <= 21;

    /// <summary>Whether a slice NAL unit has first_slice_segment_in_pic_flag set.</summary>
    public static bool StartsPicture(ReadOnlySpan<byte> nalUnit) => nalUnit.Length > 2 && (nalUnit[2] & 0x80) != 0;

    /// <summary>
    /// Ranges of the NAL units in a byte-stream format stream (ITU-T H.265 Annex B): the bytes
    /// after each 00 00 01 start code up to the next one, without trailing zero bytes, which
    /// also drops the leading zero of a four byte start code. The start codes themselves are
    /// excluded.
    /// </summary>
    public static List<Range> Split(ReadOnlySpan<byte> stream, int offset)
    {
        // Ranges index the whole stream, not the part after offset.
        var result = new List<Range>();
        for (var start = IndexOfStartCode(stream, offset); start >= 0;)
        {
            var next = start + 3;
            var nextStart = IndexOfStartCode(stream, next);
            var end = nextStart < 0 ? stream.Length : nextStart;
            // This also strips the leading zero of a following four-byte start code.
            while (end > next && stream[end - 1] == 0)
            {
                end--;
            }
            // A start code followed directly by another, or by only zeros, yields no range.
            if (end > next)
            {
                result.Add(next..end);
            }
            start = nextStart;
        }
        return result;
    }

    /// <summary>Position of a 00 00 01 start code, or -1 when there is none after offset.</summary>
    public static int IndexOfStartCode(ReadOnlySpan<byte> stream, int offset)
    {
        // This also keeps the slice below valid when offset equals the length.
        if (offset >= stream.Length)
        {
            return -1;
        }
        var index = stream[offset..].IndexOf(HevcStart);
        return index < 0 ? -1 : offset + index;
    }

    private static ReadOnlySpan<byte> HevcStart => [0, 0, 1];
}
