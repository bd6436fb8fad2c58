namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// The fields of an HEVC sequence parameter set that a still image's decoder configuration and
/// properties need: the general profile, tier and level bytes, the chroma format, the bit
/// depths, the coded and cropped luma picture sizes and the temporal layering.
/// </summary>
internal sealed record HevcSequenceParameterSet(ReadOnlyMemory<byte> GeneralProfileTierLevel,
    int ChromaFormatIdc, int BitDepthLuma, int BitDepthChroma, int CodedWidth, int CodedHeight,
    int Width, int Height, int TemporalLayers, bool TemporalIdNested)
{
    /// <summary>HEVC NAL unit type of a sequence_parameter_set_rbsp.</summary>
    public const int NalUnitType = 33;

    private const int MaximumSide = 16888;

    /// <summary>Whether the set is a Main or Main Still Picture profile, by profile idc or compatibility flag.</summary>
    public bool IsMainOrMainStillPicture
    {
        get
        {
            var span = GeneralProfileTierLevel.Span;
            var profile = span[0] & 0b1_1111;
            // Bytes 1 to 4 hold the 32 general_profile_compatibility flags, with flag 0 in the top
            // bit.
            var generalConstraints = ((uint)span[1] << 24) | ((uint)span[2] << 16) | ((uint)span[3] << 8) | span[4];
            const uint IrapMask = 0x50000000; // Main and Main Still Picture compatibility flags.
            return profile is 1 or 3 || (generalConstraints & IrapMask) != 0;
        }
    }

    /// <summary>
    /// Parses the leading fields of a sequence parameter set, up to the bit depths. Returns null
    /// when the unit is not a sequence parameter set, is truncated or carries values outside the
    /// supported range.
    /// </summary>
    public static HevcSequenceParameterSet? TryParse(ReadOnlySpan<byte> nalUnit)
    {
        // 15 bytes means the two-byte header plus the 13 payload bytes that the fixed fields below
        // read.
        if (nalUnit.Length < 15 || HevcNalUnit.Type(nalUnit) != NalUnitType)
        {
            return null;
        }

        // 03 bytes are removed first so they cannot shift the bit fields. The two-byte header is
        // skipped.
        var payload = RemoveEmulationPrevention(nalUnit[2..]);
        if (payload.Length < 13)
        {
            return null;
        }

        var bits = new BitReader(payload);
        bits.Skip(4); // sps_video_parameter_set_id
        var maximumSubLayers = (int)bits.Read(3);
        var temporalNested = bits.Read(1) == 1;
        // The valid range is 0 to 6. TemporalLayers becomes this value plus one.
        if (maximumSubLayers > 6)
        {
            return null;
        }

        // Payload byte 0 held the four fields just read, so bytes 1 to 12 are the general
        // profile_tier_level stored verbatim in hvcC.
        var profileTierLevel = payload[1..13];

        bits.Skip(96); // general_profile_tier_level

        // sub_layer_profile_present_flag and sub_layer_level_present_flag, padded to eight layers.
        var profilePresent = 0;
        var levelPresent = 0;
        for (var layer = 0; layer < maximumSubLayers; layer++)
        {
            profilePresent |= (int)bits.Read(1) << layer;
            levelPresent |= (int)bits.Read(1) << layer;
        }
        if (maximumSubLayers > 0)
        {
            // For example, two sub-layers read 4 flag bits, and 12 reserved bits pad them to 16.
            bits.Skip((8 - maximumSubLayers) * 2);
        }
        for (var layer = 0; layer < maximumSubLayers; layer++)
        {
            if ((profilePresent & (1 << layer)) != 0)
            {
                // 88 bits of sub-layer profile fields, and 8 bits of sub-layer level_idc.
                bits.Skip(88);
            }
            if ((levelPresent & (1 << layer)) != 0)
            {
                bits.Skip(8);
            }
        }

        var channels = bits.ReadUnsignedExpGolomb();
        var chroma = bits.ReadUnsignedExpGolomb();
        if (channels > 15 || chroma > 3)
        {
            return null;
        }
        if (chroma == 3)
        {
            // separate_colour_plane_flag is present only for 4:4:4.
            bits.Skip(1);
        }

        var codedWidth = bits.ReadUnsignedExpGolomb();
        var codedHeight = bits.ReadUnsignedExpGolomb();

        long left = 0, right = 0, top = 0, bottom = 0;
        if (bits.Read(1) == 1)
        {
            left = bits.ReadUnsignedExpGolomb();
            right = bits.ReadUnsignedExpGolomb();
            top = bits.ReadUnsignedExpGolomb();
            bottom = bits.ReadUnsignedExpGolomb();
        }

        var bitDepthLuma = bits.ReadUnsignedExpGolomb();
        var bitDepthChroma = bits.ReadUnsignedExpGolomb();
        // Failed is checked only here. Reads after a failure return 0, so the earlier range checks
        // see harmless values. Depths are stored minus 8, so the limit of 8 means 16 bits.
        if (bits.Failed || codedWidth is > MaximumSide or 0 || codedHeight is > MaximumSide or 0 ||
            bitDepthLuma > 8 || bitDepthChroma > 8)
        {
            return null;
        }

        // Crop offsets are in chroma units. For example, 4:2:0 at 1920x1088 with a bottom offset
        // of 4 gives 1920x1080.
        var unitX = chroma is 1 or 2 ? 2 : 1;
        var unitY = chroma == 1 ? 2 : 1;
        var width = codedWidth - unitX * (left + right);
        var height = codedHeight - unitY * (top + bottom);
        if (width <= 0 || height <= 0)
        {
            return null;
        }

        return new HevcSequenceParameterSet(GeneralProfileTierLevel: profileTierLevel, ChromaFormatIdc: (int)chroma,
            BitDepthLuma: (int)bitDepthLuma + 8, BitDepthChroma: (int)bitDepthChroma + 8,
            CodedWidth: (int)codedWidth, CodedHeight: (int)codedHeight, Width: (int)width, Height: (int)height,
            TemporalLayers: maximumSubLayers + 1, TemporalIdNested: temporalNested);
    }

    /// <summary>Removes the emulation prevention bytes a 0x000003 sequence leaves in the stream.</summary>
    internal static byte[] RemoveEmulationPrevention(ReadOnlySpan<byte> payload)
    {
        var result = new byte[payload.Length];
        var count = 0;
        var zeros = 0;
        foreach (var value in payload)
        {
            // 00 00 03 01 becomes 00 00 01. Resetting the zero count after a drop means 00 00 03
            // 00 00 03 loses both 03 bytes.
            if (zeros >= 2 && value == 3)
            {
                zeros = 0;
                continue;
            }
            result[count++] = value;
            zeros = value == 0 ? zeros + 1 : 0;
        }
        Array.Resize(ref result, count);
        return result;
    }

    private ref struct BitReader(ReadOnlySpan<byte> bytes)
    {
        private readonly ReadOnlySpan<byte> _bytes = bytes;
        private long _position;
        public bool Failed { readonly get; private set; }

        public void Skip(int bits)
        {
            _position += bits;
            // Position still advances, so later Reads also fail.
            if (_position > _bytes.Length * 8L)
            {
                Failed = true;
            }
        }

        /// <summary>
        /// Bits are read most significant first. Past the end, Failed is set and the result is 0.
        /// </summary>
        public uint Read(int bits)
        {
            var value = 0u;
            for (var i = 0; i < bits; i++)
            {
                var bit = _position >> 3;
                if (bit >= _bytes.Length)
                {
                    Failed = true;
                    return 0;
                }
                value = (value << 1) | ((uint)(_bytes[(int)bit] >> (7 - (int)(_position & 7))) & 1);
                _position++;
            }
            return value;
        }

        public uint ReadUnsignedExpGolomb()
        {
            var zeros = 0;
            while (Read(1) == 0)
            {
                // More than 31 leading zeros would overflow the uint result. For example, the bits
                // 00111 decode as 3 + 3 = 6.
                if (Failed || ++zeros > 31)
                {
                    Failed = true;
                    return 0;
                }
            }
            return zeros == 0 ? 0 : (1u << zeros) - 1 + Read(zeros);
        }
    }
}
