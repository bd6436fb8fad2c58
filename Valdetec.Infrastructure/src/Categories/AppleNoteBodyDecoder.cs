/*
 * Decodes the note text from an Apple Notes ZDATA payload already held in memory. TryDecode
 * rejects empty or oversized input, gunzips the payload when it starts with the gzip magic bytes,
 * then walks three protobuf levels through TryReadNestedMessage and TryReadUtf8String. Both
 * helpers drive the same ProtoReader, a forward-only cursor that skips unwanted fields and records
 * whether the whole buffer parsed. Every failure, including corrupt gzip data and invalid UTF-8,
 * becomes a false return rather than an exception.
 */
using System.IO.Compression;
using System.Text;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// Bounded decoder for Apple Notes' protobuf body shape:
/// NoteStoreProto.document(field 2).note(field 3).note_text(field 2).
/// The caller owns open/copy of NoteStore.sqlite; this type only validates and
/// decodes an already resolved/copied ZICNOTEDATA.ZDATA byte payload.
/// Deliberately not an SQLite or copy-on-open helper.
/// </summary>
internal static class AppleNoteBodyDecoder
{
    /// <summary>
    /// Limit on the stored payload, checked before any decompression; exactly 32 MiB is accepted
    /// and one byte more is rejected.
    /// </summary>
    internal const int MaxStoredBytes = 32 * 1024 * 1024;
    private const int MaxDecompressedBytes = 64 * 1024 * 1024;
    /// <summary>
    /// With throwOnInvalidBytes, GetString throws DecoderFallbackException on malformed UTF-8
    /// instead of inserting replacement characters, and TryDecode catches that exception and
    /// returns false.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// Returns true with body set only when all three protobuf levels are found and each parses
    /// completely; on every false return body is null.
    /// </summary>
    public static bool TryDecode(
        ReadOnlySpan<byte> storedData,
        out string? body)
    {
        body = null;
        if (storedData.IsEmpty || storedData.Length > MaxStoredBytes)
        {
            return false;
        }

        byte[]? decompressed = null;
        try
        {
            var payload = storedData;
            if (storedData.Length >= 2
                && storedData[0] == 0x1f
                && storedData[1] == 0x8b)
            {
                decompressed = Decompress(storedData);
                // Null means the output would exceed MaxDecompressedBytes, not that the stream was
                // corrupt; corrupt data arrives as InvalidDataException instead.
                if (decompressed is null)
                {
                    return false;
                }

                payload = decompressed;
            }

            // The path is field 2 of the payload, field 3 inside it, then field 2 as text, each
            // with wire type 2. At the last level, bytes 0x12 0x03 'a' 'b' 'c' give field 2,
            // length 3 and the body "abc".
            return TryReadNestedMessage(payload, wantedField: 2, out var document)
                && TryReadNestedMessage(document, wantedField: 3, out var note)
                && TryReadUtf8String(note, wantedField: 2, out body);
        }
        catch (InvalidDataException)
        {
            // GZipStream signals corrupted/truncated streams this way. Never
            // surface a provider path or archive exception from arbitrary rows.
            return false;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    private static byte[]? Decompress(ReadOnlySpan<byte> storedData)
    {
        using MemoryStream compressed = new(storedData.ToArray(), writable: false);
        using GZipStream gzip = new(compressed, CompressionMode.Decompress, leaveOpen: false);
        using MemoryStream decompressed = new(
            Math.Min(storedData.Length * 4, MaxDecompressedBytes));
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var read = gzip.Read(buffer, 0, buffer.Length);
            if (read == 0) break;
            // The check runs before each write, so output of exactly MaxDecompressedBytes is kept,
            // while one more byte returns null and bounds memory for highly compressible input.
            if (decompressed.Length + read > MaxDecompressedBytes) return null;
            decompressed.Write(buffer, 0, read);
        }

        return decompressed.ToArray();
    }

    private static bool TryReadNestedMessage(
        ReadOnlySpan<byte> message,
        uint wantedField,
        out ReadOnlySpan<byte> nested)
    {
        nested = default;
        var found = false;
        var reader = new ProtoReader(message);
        while (reader.TryReadField(
            out var field,
            out var wireType,
            out var value))
        {
            // Later matches overwrite earlier ones, so the last occurrence wins; fields with other
            // numbers or wire types are skipped but must still parse.
            if (field != wantedField || wireType != 2) continue;
            nested = value;
            found = true;
        }

        // IsValid is checked after the loop, so a malformed byte anywhere in the message, even
        // after the wanted field, fails the lookup.
        return reader.IsValid && found;
    }

    private static bool TryReadUtf8String(
        ReadOnlySpan<byte> message,
        uint wantedField,
        out string? value)
    {
        value = null;
        ReadOnlySpan<byte> bytes = default;
        var found = false;
        var reader = new ProtoReader(message);
        while (reader.TryReadField(
            out var field,
            out var wireType,
            out var lengthDelimited))
        {
            if (field != wantedField || wireType != 2) continue;
            bytes = lengthDelimited;
            found = true;
        }

        if (!reader.IsValid || !found) return false;
        value = StrictUtf8.GetString(bytes);
        return true;
    }

    private ref struct ProtoReader
    {
        private readonly ReadOnlySpan<byte> _data;
        private int _offset;

        public ProtoReader(ReadOnlySpan<byte> data)
        {
            _data = data;
        }

        public bool IsValid { get; private set; } = true;

        public bool TryReadField(
            out uint field,
            out int wireType,
            out ReadOnlySpan<byte> value)
        {
            field = 0;
            wireType = 0;
            value = default;
            if (!IsValid || _offset >= _data.Length) return false;
            if (!TryReadVarint(out var key)
                || key == 0
                || key > uint.MaxValue)
            {
                IsValid = false;
                return false;
            }

            // Bounded above by uint.MaxValue, so the 3-bit shift leaves a
            // field number that fits (and may be 0) without loss.
            field = (uint)key >> 3;
            // The low three bits are the wire type. For example, key 0x1A (26) gives field 26 >> 3
            // = 3 and wire type 26 & 7 = 2.
            wireType = (int)(key & 0x7);
            if (field == 0)
            {
                IsValid = false;
                return false;
            }

            switch (wireType)
            {
                case 0:
                    IsValid = TryReadVarint(out _);
                    return IsValid;
                case 1:
                    IsValid = TrySkip(8);
                    return IsValid;
                case 2:
                    // The declared length must fit in an int and lie wholly inside the buffer; a
                    // truncated or huge length marks the reader invalid instead of reading past
                    // the end.
                    if (!TryReadVarint(out var length)
                        || length > int.MaxValue
                        || !TryTake((int)length, out value))
                    {
                        IsValid = false;
                        return false;
                    }

                    return true;
                case 5:
                    IsValid = TrySkip(4);
                    return IsValid;
                default:
                    // Start/end groups are deprecated and invalid for ZDATA.
                    IsValid = false;
                    return false;
            }
        }

        private bool TryReadVarint(out ulong value)
        {
            value = 0;
            // A uint64 varint has at most ten bytes, at shifts 0, 7 through 63; running out of
            // input before a byte with a clear high bit returns false.
            for (var shift = 0; shift < 64; shift += 7)
            {
                if (_offset >= _data.Length) return false;
                var b = _data[_offset++];
                // The tenth byte may contribute only bit 63. Anything else is
                // an overlong/unsupported uint64 encoding.
                if (shift == 63 && (b & 0xfe) != 0) return false;
                value |= (ulong)(b & 0x7f) << shift;
                // A clear high bit ends the value; for example, 0x96 0x01 gives 0x16 | 1 << 7 =
                // 150.
                if ((b & 0x80) == 0) return true;
            }

            return false;
        }

        private bool TrySkip(int length)
        {
            // Written as _offset > Length - length so the bound check cannot overflow when length
            // is near int.MaxValue.
            if (length < 0 || _offset > _data.Length - length) return false;
            _offset += length;
            return true;
        }

        private bool TryTake(int length, out ReadOnlySpan<byte> value)
        {
            value = default;
            if (!TrySkip(length)) return false;
            value = _data.Slice(_offset - length, length);
            return true;
        }
    }
}
