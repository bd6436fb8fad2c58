/*
 * Packs one HEVC picture into a single HEIF still held in memory. Write sizes the picture data
 * first, then emits ftyp, a meta box that describes the item and its properties, and finally mdat
 * with the length-prefixed NAL units. The nested BoxWriter appends big-endian fields to a growing
 * buffer: each Begin returns a start position that the matching End needs in order to patch that
 * box's size, so boxes must be closed innermost first. The iloc extent offset is left as zero and
 * patched once the mdat header has been written.
 */
using System.Buffers.Binary;
using System.Text;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Writes a HEIF still that contains exactly one HEVC-coded picture. The decoder-configuration
/// sets keep their original bytes, and the picture is the single primary item whose NAL units
/// are stored in `mdat`, each preceded by a four-byte length field.
/// </summary>
internal static class HeicStillWriter
{
    public const string MimeType = "image/heic";

    private const ushort ItemId = 1;
    /// <summary>
    /// Capping the payload at 1 GiB keeps the sum within the 32-bit iloc extent length written
    /// below.
    /// </summary>
    private const long MaximumDataBytes = 1_024 * 1_024 * 1_024;

    public static byte[] Write(HevcSequenceParameterSet sequenceParameterSet,
        IReadOnlyList<ReadOnlyMemory<byte>> parameterSets,
        IReadOnlyList<ReadOnlyMemory<byte>> pictureUnits, ReadOnlySpan<byte> iccProfile)
    {
        ArgumentNullException.ThrowIfNull(sequenceParameterSet);
        ArgumentNullException.ThrowIfNull(parameterSets);
        ArgumentNullException.ThrowIfNull(pictureUnits);

        var dataLength = 0L;
        foreach (var unit in pictureUnits)
        {
            // Each unit costs its bytes plus the four-byte length prefix written into mdat.
            dataLength += 4 + unit.Length;
        }
        // Zero can only come from an empty list, because every unit adds at least four bytes.
        if (dataLength is > MaximumDataBytes or 0)
        {
            throw new ArgumentException(
                "A picture needs at least one NAL unit, and at most 1 GB of them.", nameof(pictureUnits));
        }

        // Main or Main Still Picture streams get the heic brand and all others get heix; the brand
        // is used both as the major brand and as a compatible brand.
        var brand = sequenceParameterSet.IsMainOrMainStillPicture ? "heic" : "heix";
        var file = new BoxWriter();

        var ftyp = file.Begin("ftyp");
        file.FourCC(brand);
        file.U32(0);
        file.FourCC("mif1");
        file.FourCC(brand);
        file.End(ftyp);

        var meta = file.BeginFull("meta", 0, 0);
        var hdlr = file.BeginFull("hdlr", 0, 0);
        // The fields are pre_defined, the handler type, three reserved words and an empty,
        // zero-terminated name.
        file.U32(0);
        file.FourCC("pict");
        file.U32(0);
        file.U32(0);
        file.U32(0);
        file.U8(0);
        file.End(hdlr);

        var pitm = file.BeginFull("pitm", 0, 0);
        file.U16(ItemId);
        file.End(pitm);

        // Version 0 with 32-bit offsets and lengths and no base offset. The single extent
        // points at the `mdat` payload, whose position is patched once the rest of the
        // metadata has been laid out.
        var iloc = file.BeginFull("iloc", 0, 0);
        // 0x44 sets offset_size and length_size to four bytes; the next zero byte sets
        // base_offset_size to none.
        file.U8(0x44);
        file.U8(0);
        file.U16(1);
        file.U16(ItemId);
        file.U16(0);
        file.U16(1);
        // This is the absolute file offset of the extent, which stays zero until mdat begins.
        var extentLengthPosition = file.Position;
        file.U32(0);
        file.U32((uint)dataLength);
        file.End(iloc);

        var iinf = file.BeginFull("iinf", 0, 0);
        file.U16(1);
        // Version 2 carries the item ID, a zero protection index, the hvc1 item type and an empty
        // name.
        var infe = file.BeginFull("infe", 2, 0);
        file.U16(ItemId);
        file.U16(0);
        file.FourCC("hvc1");
        file.U8(0);
        file.End(infe);
        file.End(iinf);

        var iprp = file.Begin("iprp");
        var ipco = file.Begin("ipco");
        var properties = new List<byte>();

        var hvcC = file.Begin("hvcC");
        WriteDecoderConfiguration(file, sequenceParameterSet, parameterSets);
        file.End(hvcC);
        // Entries are one-based positions in ipco, with bit 7 marking a property as essential, so
        // 0x81 is hvcC at position 1.
        properties.Add(0x81);

        var ispe = file.BeginFull("ispe", 0, 0);
        file.U32((uint)sequenceParameterSet.Width);
        file.U32((uint)sequenceParameterSet.Height);
        file.End(ispe);
        properties.Add(0x02);

        if (!iccProfile.IsEmpty)
        {
            var colr = file.Begin("colr");
            file.FourCC("prof");
            file.Bytes(iccProfile);
            file.End(colr);
            // Count plus one is the position this property was just given, so colr is 3 when
            // present and pixi then becomes 4.
            properties.Add((byte)(properties.Count + 1));
        }

        var pixi = file.BeginFull("pixi", 0, 0);
        var oneChannel = sequenceParameterSet.ChromaFormatIdc == 0;
        // Monochrome (chroma_format_idc 0) gets a single channel; every other format gets three,
        // and both chroma channels share one depth.
        file.U8((byte)(oneChannel ? 1 : 3));
        file.U8((byte)sequenceParameterSet.BitDepthLuma);
        if (!oneChannel)
        {
            file.U8((byte)sequenceParameterSet.BitDepthChroma);
            file.U8((byte)sequenceParameterSet.BitDepthChroma);
        }
        file.End(pixi);
        properties.Add((byte)(properties.Count + 1));

        file.End(ipco);

        // The decoder configuration is associated first and marked essential; the other
        // properties follow in the order they were written.
        var ipma = file.BeginFull("ipma", 0, 0);
        file.U32(1);
        file.U16(ItemId);
        file.U8((byte)properties.Count);
        foreach (var property in properties)
        {
            file.U8(property);
        }
        file.End(ipma);

        file.End(iprp);
        file.End(meta);

        var mdat = file.Begin("mdat");
        // The mdat header has already been written, so Position is now the file offset of its
        // first payload byte.
        file.PatchU32(extentLengthPosition, (uint)file.Position);
        foreach (var unit in pictureUnits)
        {
            file.U32((uint)unit.Length);
            file.Bytes(unit.Span);
        }
        file.End(mdat);

        return file.ToArray();
    }

    private static void WriteDecoderConfiguration(BoxWriter file, HevcSequenceParameterSet sps,
        IReadOnlyList<ReadOnlyMemory<byte>> parameterSets)
    {
        file.U8(1);
        file.Bytes(sps.GeneralProfileTierLevel.Span);
        file.U16(0xF000);
        // The reserved bits are set to one; parallelismType and avgFrameRate are written as zero.
        file.U8(0b1111_1100);
        file.U8((byte)(0b1111_1100 | sps.ChromaFormatIdc));
        // Depths are stored minus 8, so an 8-bit depth becomes 0b1111_1000.
        file.U8((byte)(0b1111_1000 | sps.BitDepthLuma - 8));
        file.U8((byte)(0b1111_1000 | sps.BitDepthChroma - 8));
        file.U16(0);
        // constantFrameRate is zero and the low bits 3 mean four-byte NAL lengths, which matches
        // the prefixes written into mdat.
        file.U8((byte)((sps.TemporalLayers << 3) | (sps.TemporalIdNested ? 0b100 : 0) | 3));

        // Keeps only VPS, SPS and PPS units (types 32 to 34), in that order, and drops any type
        // that has no units.
        var groups = new[] { 32, 33, 34 }
            .Select(type => (Type: type,
                Units: parameterSets.Where(unit => HevcNalUnit.Type(unit.Span) == type).ToList()))
            .Where(array => array.Units.Count > 0)
            .ToList();
        file.U8((byte)groups.Count);
        foreach (var (type, units) in groups)
        {
            // 0x80 sets array_completeness, meaning every parameter set of this type is in the
            // array.
            file.U8((byte)(0x80 | type));
            file.U16((ushort)units.Count);
            foreach (var unit in units)
            {
                // A parameter set longer than 65535 bytes throws OverflowException.
                file.U16(checked((ushort)unit.Length));
                file.Bytes(unit.Span);
            }
        }
    }

    /// <summary>Appends ISOBMFF boxes, patching their sizes once written.</summary>
    private sealed class BoxWriter
    {
        public int Position { get; private set; }

        public int Begin(string type)
        {
            var start = Position;
            U32(0);
            FourCC(type);
            return start;
        }

        public int BeginFull(string type, byte version, int flags)
        {
            var start = Begin(type);
            // The version goes in the top byte and the flags in the low 24 bits.
            U32(((uint)version << 24) | (uint)(flags & 0xFFFFFF));
            return start;
        }

        /// <summary>
        /// The size counts the whole box, header included, from its start to the current end.
        /// </summary>
        public void End(int start) => PatchU32(start, (uint)(Position - start));

        public void FourCC(string code)
        {
            Span<byte> bytes = stackalloc byte[4];
            // A code shorter than four characters encodes to fewer than four bytes and is rejected
            // here.
            if (Encoding.ASCII.GetBytes(code.AsSpan(), bytes) != 4)
            {
                throw new ArgumentException("A box or brand code is four ASCII characters.", nameof(code));
            }
            Bytes(bytes);
        }

        public void U8(byte value) => Reserve(1)[0] = value;
        public void U16(ushort value) => BinaryPrimitives.WriteUInt16BigEndian(Reserve(2), value);
        public void U32(uint value) => BinaryPrimitives.WriteUInt32BigEndian(Reserve(4), value);
        public void Bytes(ReadOnlySpan<byte> bytes) => bytes.CopyTo(Reserve(bytes.Length));

        public void PatchU32(int at, uint value) =>
            BinaryPrimitives.WriteUInt32BigEndian(_buffer.AsSpan(at, 4), value);

        public byte[] ToArray() => _buffer.AsSpan(0, Position).ToArray();

        private byte[] _buffer = new byte[4096];

        private Span<byte> Reserve(int count)
        {
            if (Position + count > _buffer.Length)
            {
                // Growth doubles the buffer unless more is needed; with 4096 bytes, Position 4000
                // and a 200-byte request, the buffer grows to 8192.
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, Position + count));
            }
            var span = _buffer.AsSpan(Position, count);
            Position += count;
            return span;
        }
    }
}
