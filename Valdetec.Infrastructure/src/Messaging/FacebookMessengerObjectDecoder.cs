/*
 * Decodes a MessagePack byte archive into a tree of FacebookObjectValue nodes. Decode runs one
 * Reader over the whole span and reads a single root value through ReadValue, which dispatches on
 * each marker byte to the array, map, string and extension readers. Every byte is consumed through
 * Take, which advances the Reader's shared Position. Decode rejects archives with leftover bytes,
 * and DecodeRoot also requires the top-level value's "root" field to be a map. Maps are
 * post-processed: savedProperties name lists are dropped, and collection-class maps with numbered
 * keys become arrays.
 */
using System.Buffers.Binary;
using System.Text;

namespace Valdetec.Infrastructure.Messaging;

internal static class FacebookMessengerObjectDecoder
{
    /// <summary>
    /// Depth is 0 for the root value and grows by one for each array, map or extension-array level,
    /// so data nested more than 96 levels deep is rejected before the call stack grows further.
    /// </summary>
    private const int MaxDepth = 96;

    /// <summary>
    /// Writes no byte-order mark and throws on invalid bytes, so malformed UTF-8 raises
    /// DecoderFallbackException, which DecodeString catches to keep such strings as raw data.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public static FacebookObjectValue DecodeRoot(ReadOnlySpan<byte> archive)
    {
        // Field also accepts keys that end in "root" when the part before it ends with '*' or
        // looks like a type name, so the root need not sit under the exact key.
        FacebookObjectValue decoded = Decode(archive);
        if (decoded.Field("root") is not { Kind: FacebookObjectKind.Map } root)
        {
            throw new InvalidDataException("The Messenger archive does not contain a root object.");
        }

        return root;
    }

    public static FacebookObjectValue Decode(ReadOnlySpan<byte> archive)
    {
        if (archive.IsEmpty)
        {
            throw new InvalidDataException("The Messenger archive is empty.");
        }

        Reader reader = new(archive);
        FacebookObjectValue value = reader.ReadValue(0);
        // The whole span must be consumed, so a valid value followed by even one extra byte still
        // fails.
        if (reader.Position != archive.Length)
        {
            throw new InvalidDataException("The Messenger archive has trailing bytes after its root value.");
        }

        return value;
    }

    /// <summary>
    /// Holds the input span and a forward-only cursor; as a ref struct it cannot outlive the span,
    /// and every read slices that span.
    /// </summary>
    private ref struct Reader
    {
        private readonly ReadOnlySpan<byte> _buffer;

        public Reader(ReadOnlySpan<byte> buffer)
        {
            _buffer = buffer;
        }

        public int Position { readonly get; private set; }

        private readonly int Remaining => _buffer.Length - Position;

        public FacebookObjectValue ReadValue(int depth)
        {
            if (depth > MaxDepth)
            {
                throw new InvalidDataException("The Messenger archive nests deeper than the supported limit.");
            }

            byte marker = ReadByte();
            // Marker ranges follow MessagePack: positive fixint, then fixmap and fixarray with the
            // count in the low four bits, fixstr with the length in the low five bits, then
            // headers with big-endian length or value fields, and negative fixint. For example,
            // 0x93 reads a three-element array and 0xa5 takes five string bytes. A uint64 above
            // long.MaxValue becomes a Float because Integer holds a long. Only 0xc1 reaches the
            // throwing arm.
            return marker switch
            {
                <= 0x7f => FacebookObjectValue.FromInteger(marker),
                >= 0x80 and <= 0x8f => ReadMap(marker & 0x0f, depth),
                >= 0x90 and <= 0x9f => ReadArray(marker & 0x0f, depth),
                >= 0xa0 and <= 0xbf => DecodeString(Take(marker & 0x1f)),
                0xc0 => FacebookObjectValue.Nil,
                0xc2 => FacebookObjectValue.FromBoolean(false),
                0xc3 => FacebookObjectValue.FromBoolean(true),
                0xc4 => FacebookObjectValue.FromData(Take(ReadByte()).ToArray()),
                0xc5 => FacebookObjectValue.FromData(Take(ReadUInt16()).ToArray()),
                0xc6 => FacebookObjectValue.FromData(Take(ReadLength32()).ToArray()),
                0xc7 => ReadExtension(ReadByte(), depth),
                0xc8 => ReadExtension(ReadUInt16(), depth),
                0xc9 => ReadExtension(ReadLength32(), depth),
                0xca => FacebookObjectValue.FromFloat(BinaryPrimitives.ReadSingleBigEndian(Take(4))),
                0xcb => FacebookObjectValue.FromFloat(BinaryPrimitives.ReadDoubleBigEndian(Take(8))),
                0xcc => FacebookObjectValue.FromInteger(ReadByte()),
                0xcd => FacebookObjectValue.FromInteger(ReadUInt16()),
                0xce => FacebookObjectValue.FromInteger(BinaryPrimitives.ReadUInt32BigEndian(Take(4))),
                0xcf => BinaryPrimitives.ReadUInt64BigEndian(Take(8)) is var raw && raw > long.MaxValue
                    ? FacebookObjectValue.FromFloat(raw)
                    : FacebookObjectValue.FromInteger((long)raw),
                0xd0 => FacebookObjectValue.FromInteger((sbyte)ReadByte()),
                0xd1 => FacebookObjectValue.FromInteger(BinaryPrimitives.ReadInt16BigEndian(Take(2))),
                0xd2 => FacebookObjectValue.FromInteger(BinaryPrimitives.ReadInt32BigEndian(Take(4))),
                0xd3 => FacebookObjectValue.FromInteger(BinaryPrimitives.ReadInt64BigEndian(Take(8))),
                0xd4 => ReadExtension(1, depth),
                0xd5 => ReadExtension(2, depth),
                0xd6 => ReadExtension(4, depth),
                0xd7 => ReadExtension(8, depth),
                0xd8 => ReadExtension(16, depth),
                0xd9 => DecodeString(Take(ReadByte())),
                0xda => DecodeString(Take(ReadUInt16())),
                0xdb => DecodeString(Take(ReadLength32())),
                0xdc => ReadArray(ReadUInt16(), depth),
                0xdd => ReadArray(ReadLength32(), depth),
                0xde => ReadMap(ReadUInt16(), depth),
                0xdf => ReadMap(ReadLength32(), depth),
                >= 0xe0 and <= 0xff => FacebookObjectValue.FromInteger((sbyte)marker),
                _ => throw new InvalidDataException(string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"The Messenger archive uses the reserved MessagePack marker 0x{marker:x2}."))
            };
        }

        private FacebookObjectValue ReadArray(int count, int depth)
        {
            // The count is checked against the remaining bytes before the list is preallocated, so
            // an impossible count fails instead of allocating. Each element is read one level
            // deeper.
            EnsurePlausibleCount(count, 1);
            List<FacebookObjectValue> items = new(count);
            for (int index = 0; index < count; index++)
            {
                items.Add(ReadValue(depth + 1));
            }

            return FacebookObjectValue.FromArray(items);
        }

        private FacebookObjectValue ReadMap(int count, int depth)
        {
            // Each entry needs at least a key byte and a value byte.
            EnsurePlausibleCount(count, 2);
            List<KeyValuePair<string, FacebookObjectValue>> entries = new(count);
            for (int index = 0; index < count; index++)
            {
                FacebookObjectValue keyValue = ReadValue(depth + 1);
                // A text key "savedProperties" that is followed by an extension-encoded list of
                // names is consumed whole and left out of the map. If the following value has any
                // other shape, TrySkipSavedPropertyNames consumes nothing and the pair is read
                // normally.
                if (keyValue.Kind is FacebookObjectKind.Text &&
                    keyValue.Text!.Equals("savedProperties", StringComparison.Ordinal) &&
                    TrySkipSavedPropertyNames(depth + 1))
                {
                    continue;
                }

                FacebookObjectValue value = ReadValue(depth + 1);
                // Integer keys become invariant decimal strings (7 becomes "7") and text keys stay
                // as they are. Any other key kind drops the pair, but only after its value has
                // been consumed, so the cursor stays aligned.
                string? key = keyValue.Kind switch
                {
                    FacebookObjectKind.Integer => keyValue.Integer.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    FacebookObjectKind.Text => keyValue.Text,
                    _ => null
                };

                if (key is not null)
                {
                    // Entries keep archive order and any duplicates; lookups take the first match.
                    entries.Add(new KeyValuePair<string, FacebookObjectValue>(key, value));
                }
            }

            FacebookObjectValue map = FacebookObjectValue.FromMap(entries);
            // Maps of the listed collection classes with numbered keys are replaced by an array;
            // every other map is returned unchanged.
            return TryAsOrdinalArray(map) ?? map;
        }

        /// <summary>
        /// Peeks at the next value without moving Position until it has confirmed an extension of
        /// type 0 whose payload is 1 to 4 bytes long: fixext1, fixext2, fixext4, or ext8 with such
        /// a length byte. That payload is a big-endian element count, and that many string values
        /// follow it outside the extension. A false return leaves the cursor untouched.
        /// </summary>
        private bool TrySkipSavedPropertyNames(int depth)
        {
            // Two bytes cover a fixext marker plus its type byte; the ext8 case below needs a
            // third byte for its length.
            if (Remaining < 2)
            {
                return false;
            }

            int lengthWidth;
            int headerLength;
            switch (_buffer[Position])
            {
                case 0xd4:
                    lengthWidth = 1;
                    headerLength = 1;
                    break;
                case 0xd5:
                    lengthWidth = 2;
                    headerLength = 1;
                    break;
                case 0xd6:
                    lengthWidth = 4;
                    headerLength = 1;
                    break;
                case 0xc7 when Remaining >= 3:
                    // For ext8, the payload length byte also gives the width of the count, and the
                    // type byte sits after it.
                    lengthWidth = _buffer[Position + 1];
                    headerLength = 2;
                    break;
                default:
                    return false;
            }

            // The type byte must be 0 and the width must be 1 to 4. This is the same shape that
            // ReadExtension reads as an array.
            bool invalidExtension = _buffer[Position + headerLength] is not 0 ||
                                    lengthWidth is < 1 or > 4;
            if (invalidExtension)
            {
                return false;
            }

            // Skips the marker, any length byte and the type byte. For example, fixext2 at offset
            // p moves the cursor to p+2, and the next two bytes give the count.
            Position += headerLength + 1;
            int count = ReadBigEndianCount(Take(lengthWidth));
            EnsurePlausibleCount(count, 1);
            for (int index = 0; index < count; index++)
            {
                // Names are read and discarded. A name that is not a string throws rather than
                // returning false, because bytes have already been consumed.
                if (ReadValue(depth + 1).Kind is not FacebookObjectKind.Text)
                {
                    throw new InvalidDataException("A Messenger savedProperties name is not a string.");
                }
            }

            return true;
        }

        private FacebookObjectValue ReadExtension(int length, int depth)
        {
            // The type byte is signed, as MessagePack defines it. Type 0 with a 1-to-4-byte
            // payload is an array header: the payload is the big-endian element count, and the
            // elements follow it. Any other extension keeps its type code and a copy of its
            // payload.
            int code = unchecked((sbyte)ReadByte());
            ReadOnlySpan<byte> data = Take(length);
            return code == 0 && length is >= 1 and <= 4
                ? ReadArray(ReadBigEndianCount(data), depth)
                : FacebookObjectValue.FromExtension(code, data.ToArray());
        }

        /// <summary>
        /// Applies only to the listed classes with a non-negative integer count and exactly count +
        /// 2 entries, the two extra entries being the class entry and count. Every other key must
        /// be a plain decimal index below count (NumberStyles.None rejects signs and spaces) and
        /// must appear once. Example: count 2 with keys $__FB_class, count, "1", "0" yields a
        /// two-item array in index order. Any mismatch returns null, and the map is kept.
        /// </summary>
        private static FacebookObjectValue? TryAsOrdinalArray(FacebookObjectValue map)
        {
            if (map.ClassName is not ("NSArray" or "NSMutableArray" or "NSSet" or "NSMutableSet" or "NSOrderedSet"))
            {
                return null;
            }

            long? count = map.IntegerField("count");
            if (count is null || count < 0 || map.Entries.Count != count.Value + 2)
            {
                return null;
            }

            FacebookObjectValue[] ordered = new FacebookObjectValue[checked((int)count.Value)];
            foreach (KeyValuePair<string, FacebookObjectValue> entry in map.Entries)
            {
                if (entry.Key is "$__FB_class" or "count")
                {
                    continue;
                }

                if (int.TryParse(entry.Key, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out int index) &&
                    index < ordered.Length &&
                    ordered[index] is null)
                {
                    ordered[index] = entry.Value;
                    continue;
                }

                return null;
            }

            return FacebookObjectValue.FromArray(ordered, map.ClassName);
        }

        private static FacebookObjectValue DecodeString(ReadOnlySpan<byte> bytes)
        {
            // A leading byte 2 marks binary content and a leading 1 marks text; that byte is
            // stripped in both cases, and strings with neither are decoded whole. For example,
            // bytes 01 41 become "A". An empty string stays empty text. Invalid UTF-8 falls back
            // to Data holding all bytes, including any leading 1.
            if (bytes is [2, ..])
            {
                return FacebookObjectValue.FromData(bytes[1..].ToArray());
            }

            ReadOnlySpan<byte> textBytes = bytes is [1, ..] ? bytes[1..] : bytes;
            try
            {
                return FacebookObjectValue.FromText(StrictUtf8.GetString(textBytes));
            }
            catch (DecoderFallbackException)
            {
                return FacebookObjectValue.FromData(bytes.ToArray());
            }
        }

        /// <summary>
        /// Shifts bytes in most significant first into a long, so the at most four bytes that
        /// callers pass cannot overflow; 01 00 gives 256. Only four-byte inputs can exceed
        /// int.MaxValue, and those are rejected.
        /// </summary>
        private static int ReadBigEndianCount(ReadOnlySpan<byte> bytes)
        {
            long count = 0;
            foreach (byte value in bytes)
            {
                count = (count << 8) | value;
            }

            if (count > int.MaxValue)
            {
                throw new InvalidDataException("A Messenger collection count exceeds the supported limit.");
            }

            return (int)count;
        }

        // Every serialized element occupies at least one byte, and every non-empty map entry occupies two.
        private readonly void EnsurePlausibleCount(int count, int minimumBytesPerElement)
        {
            // The long multiplication keeps count times two from overflowing int.
            if (count < 0 || (long)count * minimumBytesPerElement > Remaining)
            {
                throw new InvalidDataException(
                    "A Messenger collection declares more elements than its archive contains.");
            }
        }

        /// <summary>
        /// Throws the end-of-archive error when no byte is left.
        /// </summary>
        private byte ReadByte() => Take(1)[0];

        private int ReadUInt16() => BinaryPrimitives.ReadUInt16BigEndian(Take(2));

        private int ReadLength32()
        {
            // Lengths above int.MaxValue are rejected because spans and lists index with int.
            uint length = BinaryPrimitives.ReadUInt32BigEndian(Take(4));
            if (length > int.MaxValue)
            {
                throw new InvalidDataException("A Messenger archive length exceeds the supported limit.");
            }

            return (int)length;
        }

        /// <summary>
        /// Returns a slice of the input rather than a copy, so callers that keep the bytes call
        /// ToArray. A negative or oversized count throws before Position moves.
        /// </summary>
        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || count > Remaining)
            {
                throw new InvalidDataException("The Messenger archive ends before a declared value.");
            }

            ReadOnlySpan<byte> value = _buffer.Slice(Position, count);
            Position += count;
            return value;
        }
    }
}
