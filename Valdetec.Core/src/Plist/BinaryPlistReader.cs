/*
 * Decodes a binary property list held in memory into the PlistValue model, and refuses any input
 * that is truncated, self-contradictory or larger than the PlistLimits allow. Parse checks the
 * signature and the 32-byte trailer, reads and bounds-checks every entry of the offset table, and
 * then hands the buffer, the offsets, the reference width and the end of the object area to a
 * Decoder. The Decoder reads one object at a time with ReadObject, which returns scalars directly
 * and containers as Frames. It resolves container references on its own stack, while a memo array
 * and an on-path array, both indexed by object number, share decoded objects and catch cycles.
 * Byte data values keep slices of the caller's buffer rather than copies.
 */
using System.Buffers.Binary;
using System.Text;

namespace Valdetec.Core.Plist;

/// <summary>
/// Decodes property lists in the binary encoding produced by <c>CFPropertyListCreateData</c>.
/// </summary>
/// <remarks>
/// <para>
/// Every width, count and reference taken from the file is checked against the size of the buffer
/// before it is used to index or allocate.
/// </para>
/// <para>
/// Decoding is done by an explicit work stack rather than recursion, so a container nested deeply
/// enough to exhaust the call stack on a worker thread is refused by the nesting limit instead.
/// </para>
/// </remarks>
public static class BinaryPlistReader
{
    /// <summary>
    /// The header is the eight signature bytes; the trailer is the fixed block at the very end of
    /// the file that Parse reads the table layout from.
    /// </summary>
    private const int HeaderLength = 8;
    private const int TrailerLength = 32;

    /// <summary>True if <paramref name="head"/> starts with the <c>bplist00</c> or <c>bplist01</c> signature.</summary>
    public static bool IsBinaryPlist(ReadOnlySpan<byte> head)
        => head.Length >= HeaderLength
            && head[..6].SequenceEqual("bplist"u8)
            && head[6] == (byte)'0'
            && (head[7] == (byte)'0' || head[7] == (byte)'1');

    /// <summary>Decodes a binary property list.</summary>
    /// <exception cref="PlistFormatException">The input is truncated, contradictory, or breaks a limit.</exception>
    public static PlistValue Parse(ReadOnlyMemory<byte> data, PlistLimits? limits = null)
    {
        // A null argument falls back to the shared default limits, so every later check has a
        // limit to compare against.
        limits ??= PlistLimits.Default;
        var span = data.Span;

        if (span.Length > limits.MaxBytes)
        {
            throw new PlistFormatException($"Binary plist of {span.Length} bytes exceeds the {limits.MaxBytes} byte limit.");
        }

        // The smallest acceptable file is 8 header bytes, a one-byte object and the 32-byte
        // trailer, 41 bytes in all; anything shorter cannot hold a trailer that stays clear of the
        // header.
        if (span.Length < HeaderLength + 1 + TrailerLength)
        {
            throw new PlistFormatException("Binary plist is too short to contain a header, one object and a trailer.");
        }

        if (!IsBinaryPlist(span))
        {
            throw new PlistFormatException("Missing bplist00 signature.");
        }

        // Trailer layout: byte 6 is the width of each offset-table entry and byte 7 the width of
        // each object reference. Three big-endian 64-bit fields at bytes 8, 16 and 24 then give
        // the object count, the index of the top object and the file position of the offset table.
        // The first six bytes are not read.
        var trailer = span[^TrailerLength..];
        var offsetSize = trailer[6];
        var refSize = trailer[7];
        var objectCount = BinaryPrimitives.ReadUInt64BigEndian(trailer[8..]);
        var topIndex = BinaryPrimitives.ReadUInt64BigEndian(trailer[16..]);
        var tableOffset = BinaryPrimitives.ReadUInt64BigEndian(trailer[24..]);

        if (offsetSize is not (1 or 2 or 4 or 8) || refSize is not (1 or 2 or 4 or 8))
        {
            throw new PlistFormatException($"Unsupported trailer sizes (offset {offsetSize}, ref {refSize}).");
        }

        // Everything before this position is header, objects and offset table; for a 100-byte file
        // it is 68.
        var bodyEnd = span.Length - TrailerLength;

        // Capping the count here also bounds the offsets and memo arrays allocated below. It keeps
        // objectCount * offsetSize in the next check far inside the 64-bit range, since the count
        // fits in an int and the width is at most 8.
        if (objectCount == 0 || objectCount > (ulong)limits.MaxObjects)
        {
            throw new PlistFormatException($"Object count {objectCount} is outside the accepted range 1..{limits.MaxObjects}.");
        }

        if (topIndex >= objectCount)
        {
            throw new PlistFormatException("Top object index is outside the object table.");
        }

        // Compare exactly, in a width that cannot wrap: the table must start at or after the header,
        // end at or before the trailer, and not run past its start. Without this a crafted
        // "table offset" makes the reads below wander over the header or into the table itself and
        // decode garbage out of object data.
        if (tableOffset < HeaderLength
            || tableOffset > (ulong)bodyEnd
            || objectCount * offsetSize > (ulong)bodyEnd - tableOffset)
        {
            throw new PlistFormatException("Offset table does not fit inside the file.");
        }

        // All three casts keep their value: count is at most MaxObjects, and tableOffset was just
        // shown to be no larger than bodyEnd, which is an int.
        var count = (int)objectCount;
        var offsets = new long[count];
        var position = (int)tableOffset;

        for (var index = 0; index < count; index++)
        {
            // The table bounds check above puts every entry read here inside the body. Under
            // unchecked arithmetic, an 8-byte offset with its top bit set becomes negative in the
            // long cast and is then rejected as lying below the header.
            var offset = (long)ReadUnsigned(span, position, offsetSize);
            position += offsetSize;

            // An object cannot start inside the header or above the object area.
            if (offset < HeaderLength || offset >= bodyEnd)
            {
                throw new PlistFormatException($"Object {index} offset {offset} is outside the object area.");
            }

            offsets[index] = offset;
        }

        // The decoder gets the original memory, not the span, so byte data values can keep slices
        // of it; the top index was checked against the object count, so the cast to int cannot
        // lose bits.
        var decoder = new Decoder(data, offsets, refSize, bodyEnd, limits);
        return decoder.Decode((int)topIndex);
    }

    /// <summary>
    /// Reads a big-endian unsigned number of 1, 2, 4 or 8 bytes at position, and throws for any
    /// other width; callers check beforehand that the bytes are present. For example, width 2 over
    /// bytes 0x01 0x2C gives 300.
    /// </summary>
    private static ulong ReadUnsigned(ReadOnlySpan<byte> span, int position, int size)
        => size switch
        {
            1 => span[position],
            2 => BinaryPrimitives.ReadUInt16BigEndian(span[position..]),
            4 => BinaryPrimitives.ReadUInt32BigEndian(span[position..]),
            8 => BinaryPrimitives.ReadUInt64BigEndian(span[position..]),
            _ => throw new PlistFormatException($"Unsupported integer width {size}.")
        };

    /// <summary>
    /// Decodes the object graph with an explicit stack instead of recursion.
    /// </summary>
    /// <remarks>
    /// Objects are decoded once and then shared, which is the point of the binary format's reference
    /// table. A reference back onto an object already on the stack is a cycle and is turned into a
    /// <see cref="PlistFormatException"/> instead of being followed.
    /// </remarks>
    private sealed class Decoder
    {
        private readonly ReadOnlyMemory<byte> _data;
        private readonly long[] _offsets;
        private readonly int _refSize;
        /// <summary>
        /// Start of the trailer. Every length and position inside objects is checked against this,
        /// not against the end of the buffer.
        /// </summary>
        private readonly int _objectAreaEnd;
        private readonly PlistLimits _limits;
        /// <summary>
        /// Decoded value of each object by index, filled when a scalar or a finished container is
        /// resolved, so an object referenced from several places is decoded once and shared as the
        /// same instance.
        /// </summary>
        private readonly PlistValue?[] _memo;
        /// <summary>
        /// Marks the containers currently on the stack. A child that is marked but has no memo
        /// entry yet is one of its own ancestors, which is how cycles are detected.
        /// </summary>
        private readonly bool[] _onPath;

        public Decoder(ReadOnlyMemory<byte> data, long[] offsets, int refSize, int objectAreaEnd, PlistLimits limits)
        {
            _data = data;
            _offsets = offsets;
            _refSize = refSize;
            _objectAreaEnd = objectAreaEnd;
            _limits = limits;
            _memo = new PlistValue[offsets.Length];
            _onPath = new bool[offsets.Length];
        }

        /// <summary>
        /// Reads the root first, and a scalar root is returned at once without using the stack.
        /// Otherwise each loop step looks at the top frame and either resolves its next reference
        /// or, when all are resolved, builds the container and stores it in its parent's next child
        /// slot; the loop ends when the root frame is built.
        /// </summary>
        public PlistValue Decode(int rootIndex)
        {
            var root = ReadObject(rootIndex, out var scalar);
            if (root is null)
            {
                return scalar!;
            }

            var stack = new Stack<Frame>();
            _onPath[rootIndex] = true;
            stack.Push(root);

            while (true)
            {
                var frame = stack.Peek();

                if (frame.Next < frame.Refs.Length)
                {
                    var childIndex = frame.Refs[frame.Next];
                    // Checking the memo before the path flag matters: a finished container is no
                    // longer on the path but is in the memo, so repeated references to a shared
                    // object reuse it instead of being rejected.
                    var known = _memo[childIndex];

                    if (known is not null)
                    {
                        frame.Children[frame.Next++] = known;
                        continue;
                    }

                    // An unfinished object on the current path means the reference leads back to
                    // an ancestor, for example array 0 containing array 1, which in turn contains
                    // array 0.
                    if (_onPath[childIndex])
                    {
                        throw new PlistFormatException($"Object {childIndex} references itself (cycle).");
                    }

                    var child = ReadObject(childIndex, out var childScalar);
                    if (child is null)
                    {
                        _memo[childIndex] = childScalar;
                        frame.Children[frame.Next++] = childScalar!;
                        continue;
                    }

                    // The root frame counts as one level, so at most MaxDepth frames are ever on
                    // the stack; with the default of 64, a 65th nested container is refused.
                    if (stack.Count >= _limits.MaxDepth)
                    {
                        throw new PlistFormatException($"Nesting deeper than the {_limits.MaxDepth} level limit.");
                    }

                    _onPath[childIndex] = true;
                    stack.Push(child);
                    continue;
                }

                // Recording the finished container in the memo and clearing its path flag before
                // popping lets later siblings that refer to it pick it up from the memo.
                var built = frame.Build();
                _memo[frame.Index] = built;
                _onPath[frame.Index] = false;
                stack.Pop();

                if (stack.Count == 0)
                {
                    return built;
                }

                var parent = stack.Peek();
                // The parent's Next still points at the slot whose reference produced this child,
                // because Next only advances when a child is stored.
                parent.Children[parent.Next++] = built;
            }
        }

        /// <summary>
        /// Decodes one object's header and its inline data. Scalars come back through
        /// <paramref name="scalar"/>; containers come back as a frame whose references still have to
        /// be resolved.
        /// </summary>
        private Frame? ReadObject(int index, out PlistValue? scalar)
        {
            var span = _data.Span;
            // The offset was checked to lie before the object area end, so the marker byte is
            // always readable. The high nibble selects the object type, and the low nibble carries
            // a width, a count or a singleton value.
            var marker = span[(int)_offsets[index]];
            var type = marker >> 4;
            var info = marker & 0x0F;
            var pos = (int)_offsets[index] + 1;

            switch (type)
            {
                case 0x0:
                    // Info 0 and 15 both give the null instance, 8 and 9 give false and true, and
                    // any other value throws.
                    scalar = info switch
                    {
                        0x0 or 0xF => PlistNull.Instance,
                        0x8 => new PlistBool(false),
                        0x9 => new PlistBool(true),
                        _ => throw new PlistFormatException($"Unknown singleton marker 0x{marker:X2} in object {index}.")
                    };
                    return null;

                case 0x1:
                    scalar = ReadInteger(span, pos, info, index);
                    return null;

                case 0x2:
                    scalar = ReadReal(span, pos, info, index);
                    return null;

                case 0x3:
                    if (info != 3)
                    {
                        throw new PlistFormatException($"Unsupported date marker 0x{marker:X2} in object {index}.");
                    }
                    // Only the 8-byte double form of a date is accepted; FromAppleSeconds yields
                    // null for a value it cannot represent, and that becomes a format error here.
                    EnsureAvailable(pos, 8, index);
                    var seconds = BinaryPrimitives.ReadDoubleBigEndian(span.Slice(pos, 8));
                    var date = PlistValueExtensions.FromAppleSeconds(seconds)
                        ?? throw new PlistFormatException($"Date in object {index} is not representable.");
                    scalar = new PlistDate(date);
                    return null;

                case 0x4:
                {
                    var length = ReadCount(span, ref pos, info, index);
                    EnsureAvailable(pos, length, index);
                    // The data value keeps a slice of the input memory instead of a copy, so its
                    // bytes stay tied to the caller's buffer.
                    scalar = new PlistData(_data.Slice(pos, length));
                    return null;
                }

                case 0x5:
                {
                    var length = ReadCount(span, ref pos, info, index);
                    EnsureAvailable(pos, length, index);
                    // Type 5 strings use one byte per character and are decoded as Latin-1, so
                    // every byte maps to exactly one char.
                    scalar = new PlistString(Encoding.Latin1.GetString(span.Slice(pos, length)));
                    return null;
                }

                case 0x6:
                {
                    // For example, a count of 3 means 6 bytes of big-endian UTF-16 follow.
                    var count = ReadCount(span, ref pos, info, index);
                    // Counted in UTF-16 units; doubling the count must not overflow an int.
                    if (count > int.MaxValue / 2)
                    {
                        throw new PlistFormatException($"String in object {index} is too long.");
                    }
                    var byteLength = count * 2;
                    EnsureAvailable(pos, byteLength, index);
                    scalar = new PlistString(Encoding.BigEndianUnicode.GetString(span.Slice(pos, byteLength)));
                    return null;
                }

                case 0x7:
                {
                    var length = ReadCount(span, ref pos, info, index);
                    EnsureAvailable(pos, length, index);
                    scalar = new PlistString(Encoding.UTF8.GetString(span.Slice(pos, length)));
                    return null;
                }

                case 0x8:
                {
                    // The low nibble holds the width minus one, so info 0 gives a 1-byte UID and
                    // info 7 an 8-byte one. Bytes are accumulated big-endian, so 0x01 0x02 gives
                    // 258.
                    var width = info + 1;
                    if (width > 8)
                    {
                        throw new PlistFormatException($"UID in object {index} is wider than 8 bytes.");
                    }
                    EnsureAvailable(pos, width, index);
                    var value = 0UL;
                    for (var i = 0; i < width; i++)
                    {
                        value = (value << 8) | span[pos + i];
                    }
                    scalar = new PlistUid(value);
                    return null;
                }

                // All three container markers are decoded the same way, as an ordered list of
                // references that Build turns into an array.
                case 0xA:
                case 0xB:
                case 0xC:
                {
                    var count = ReadCount(span, ref pos, info, index);
                    var refs = ReadRefs(span, pos, count, index);
                    scalar = null;
                    return new Frame(index, isDictionary: false, refs);
                }

                case 0xD:
                {
                    // A dictionary stores its key references followed by its value references, so
                    // twice the entry count is read; the guard keeps that doubling within an int.
                    var entries = ReadCount(span, ref pos, info, index);
                    if (entries > int.MaxValue / 2)
                    {
                        throw new PlistFormatException($"Dictionary in object {index} is too large.");
                    }
                    var refs = ReadRefs(span, pos, entries * 2, index);
                    scalar = null;
                    return new Frame(index, isDictionary: true, refs);
                }

                default:
                    throw new PlistFormatException($"Unknown object marker 0x{marker:X2} in object {index}.");
            }
        }

        /// <summary>
        /// The low nibble is log2 of the width, so info 0 to 4 give 1, 2, 4, 8 or 16 bytes. Widths
        /// 1, 2 and 4 are read as unsigned, 8 as signed two's complement, and 16 through
        /// ReadInt128.
        /// </summary>
        private PlistInteger ReadInteger(ReadOnlySpan<byte> span, int pos, int info, int index)
        {
            if (info > 4)
            {
                throw new PlistFormatException($"Integer in object {index} has an unsupported width.");
            }

            var width = 1 << info;
            EnsureAvailable(pos, width, index);
            var slice = span.Slice(pos, width);

            var value = width switch
            {
                1 => slice[0],
                2 => BinaryPrimitives.ReadUInt16BigEndian(slice),
                4 => BinaryPrimitives.ReadUInt32BigEndian(slice),
                8 => BinaryPrimitives.ReadInt64BigEndian(slice),
                _ => ReadInt128(slice, index)
            };

            return new PlistInteger(value);
        }

        /// <summary>
        /// The first eight bytes are the high half and the last eight the low half. A value of -1,
        /// written as sixteen 0xFF bytes, passes, while a high half of 1 with a low half of 0 is
        /// 2^64 and is refused.
        /// </summary>
        private static long ReadInt128(ReadOnlySpan<byte> slice, int index)
        {
            // Two's complement 128-bit. Anything that does not fit in 64 bits is refused rather
            // than truncated silently.
            var value = new Int128(
                BinaryPrimitives.ReadUInt64BigEndian(slice[..8]),
                BinaryPrimitives.ReadUInt64BigEndian(slice[8..]));

            if (value < long.MinValue || value > long.MaxValue)
            {
                throw new PlistFormatException($"128-bit integer in object {index} does not fit in 64 bits.");
            }

            return (long)value;
        }

        private PlistReal ReadReal(ReadOnlySpan<byte> span, int pos, int info, int index)
        {
            // Info 2 means a 4-byte float, widened to double, and info 3 means an 8-byte double;
            // no other width is accepted.
            switch (info)
            {
                case 2:
                    EnsureAvailable(pos, 4, index);
                    return new PlistReal(BinaryPrimitives.ReadSingleBigEndian(span.Slice(pos, 4)));

                case 3:
                    EnsureAvailable(pos, 8, index);
                    return new PlistReal(BinaryPrimitives.ReadDoubleBigEndian(span.Slice(pos, 8)));

                default:
                    throw new PlistFormatException($"Real in object {index} has an unsupported width.");
            }
        }

        /// <summary>
        /// Reads an element count, which is the object's <c>info</c> nibble unless that is 15,
        /// meaning the count follows as an integer object. The result is bounded by the size of the
        /// object area.
        /// </summary>
        private int ReadCount(ReadOnlySpan<byte> span, ref int pos, int info, int index)
        {
            if (info != 0xF)
            {
                return info;
            }

            // Example: marker 0x5F followed by 0x10 0x20 is an ASCII string of 32 bytes. The
            // prefix marker's low nibble is log2 of the width, so 0x10 means one byte, and pos
            // ends two bytes past where it started.
            EnsureAvailable(pos, 1, index);
            var lengthMarker = span[pos];
            if (lengthMarker >> 4 != 0x1)
            {
                throw new PlistFormatException($"Length prefix in object {index} is not an integer.");
            }

            var width = 1 << (lengthMarker & 0x0F);
            if (width > 8)
            {
                throw new PlistFormatException($"Length prefix in object {index} is too wide.");
            }

            pos++;
            EnsureAvailable(pos, width, index);
            var value = ReadUnsigned(span, pos, width);
            pos += width;

            // Bounding by the object area end keeps the result within int for the cast below; each
            // caller still checks separately that the data actually fits.
            if (value > (ulong)_objectAreaEnd)
            {
                throw new PlistFormatException($"Length {value} in object {index} exceeds the file size.");
            }

            return (int)value;
        }

        /// <summary>
        /// Reads count references of the trailer's reference width, starting at pos, and checks
        /// that each names an existing object. Whether that object decodes is decided later, when
        /// it is read.
        /// </summary>
        private int[] ReadRefs(ReadOnlySpan<byte> span, int pos, int count, int index)
        {
            // Multiplied in 64 bits, so a hostile count times the reference width cannot wrap.
            if ((long)count * _refSize > _objectAreaEnd - pos)
            {
                throw new PlistFormatException($"Container in object {index} declares more references than fit in the file.");
            }

            var refs = new int[count];
            for (var i = 0; i < count; i++)
            {
                var childIndex = ReadUnsigned(span, pos, _refSize);
                pos += _refSize;

                if (childIndex >= (ulong)_offsets.Length)
                {
                    throw new PlistFormatException($"Object {index} references object {childIndex}, outside the table of {_offsets.Length}.");
                }

                refs[i] = (int)childIndex;
            }

            return refs;
        }

        private void EnsureAvailable(int pos, int length, int index)
        {
            // Rejects negative inputs and any range that would run past the trailer; writing the
            // test as a subtraction avoids overflowing pos + length.
            if (length < 0 || pos < 0 || pos > _objectAreaEnd || length > _objectAreaEnd - pos)
            {
                throw new PlistFormatException($"Object {index} extends past the end of the object area.");
            }
        }

        /// <summary>
        /// An array or dictionary whose references have not been resolved yet.
        /// </summary>
        private sealed class Frame(int index, bool isDictionary, int[] refs)
        {
            public int Index { get; } = index;
            public bool IsDictionary { get; } = isDictionary;
            public int[] Refs { get; } = refs;
            /// <summary>
            /// Filled in order as Next advances; when Next equals the number of references, the
            /// frame is ready to build.
            /// </summary>
            public PlistValue[] Children { get; } = new PlistValue[refs.Length];
            public int Next { get; set; }

            public PlistValue Build()
            {
                if (!IsDictionary)
                {
                    return new PlistArray(Children);
                }

                // Children holds the keys in its first half and the matching values in its second,
                // so key i pairs with value pairs + i; with 2 entries, children 0 and 1 are the
                // keys for children 2 and 3. A repeated key keeps the later value.
                var pairs = Children.Length / 2;
                var dict = new Dictionary<string, PlistValue>(pairs, StringComparer.Ordinal);
                for (var i = 0; i < pairs; i++)
                {
                    if (Children[i] is not PlistString key)
                    {
                        throw new PlistFormatException($"Dictionary object {Index} has a non-string key.");
                    }

                    dict[key.Value] = Children[pairs + i];
                }

                return new PlistDict(dict);
            }
        }
    }
}
