/*
 * Reads fields out of a FlatBuffers binary without trusting any offset stored in it. RootTable
 * finds the root table, Table follows a table-typed field to its child, and String decodes a
 * string field. Table and String both resolve their slot through FieldPosition, which walks the
 * table's vtable. Out-of-range offsets, oversized lengths or invalid UTF-8 come back as -1 or null
 * rather than as a position.
 */
using System.Buffers.Binary;
using System.Text;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>Minimal bounds-checked FlatBuffer reader for Messenger's read-only Contacts table.</summary>
internal static class FacebookMessengerFlatBuffer
{
    /// <summary>
    /// Strings whose declared byte length exceeds this are treated as absent, so they are never
    /// allocated.
    /// </summary>
    private const int MaxStringBytes = 64 * 1024;

    // Encoding.UTF8 sets U+FFFD replacement fallback; a contact crafted with an unpaired surrogate
    // would otherwise be silently altered rather than quarantined.
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public static int RootTable(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length < 8) return -1;
        var offset = BinaryPrimitives.ReadUInt32LittleEndian(buffer);
        return IsValidTable(buffer, offset) ? (int)offset : -1;
    }

    public static int Table(ReadOnlySpan<byte> buffer, int table, int slot)
    {
        var fieldOffset = FieldPosition(buffer, table, slot);
        if (fieldOffset < 0) return -1;
        // Child offsets are relative to the field's own position. The sum is kept as long so that
        // a large offset cannot wrap before the bounds check.
        var child = fieldOffset + BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice((int)fieldOffset));
        return IsValidTable(buffer, child) ? (int)child : -1;
    }

    public static string? String(ReadOnlySpan<byte> buffer, int table, int slot)
    {
        var fieldOffset = FieldPosition(buffer, table, slot);
        if (fieldOffset < 0) return null;
        // A string field holds an offset, relative to the field, to a 4-byte length followed by
        // that many UTF-8 bytes.
        var target = fieldOffset + BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice((int)fieldOffset));
        if (target + 4 > buffer.Length) return null;
        var length = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice((int)target));
        // Example: a target of 100 with a length of 10 needs a buffer of at least 114 bytes.
        if (length > MaxStringBytes || target + 4 + length > buffer.Length) return null;
        try
        {
            return StrictUtf8.GetString(buffer.Slice((int)target + 4, (int)length));
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }

    private static long FieldPosition(ReadOnlySpan<byte> buffer, int table, int slot)
    {
        if (table < 0 || slot < 0 || !IsValidTable(buffer, table)) return -1;
        // The table starts with a signed offset that is subtracted to reach its vtable. The vtable
        // holds its own length, the object length, then one 16-bit field offset per slot.
        var vtable = (long)table - BinaryPrimitives.ReadInt32LittleEndian(buffer.Slice(table));
        if (vtable < 0 || vtable + 4 > buffer.Length) return -1;
        var vtableLength = BinaryPrimitives.ReadUInt16LittleEndian(buffer.Slice((int)vtable));
        var objectLength = BinaryPrimitives.ReadUInt16LittleEndian(buffer.Slice((int)vtable + 2));
        // Example: slot 2 sits at vtable bytes 8-9, so the vtable must be at least 10 bytes long.
        var slotOffset = 4 + (slot * 2);
        if (vtableLength < 4 || vtable + vtableLength > buffer.Length || slotOffset + 2 > vtableLength) return -1;
        var field = BinaryPrimitives.ReadUInt16LittleEndian(buffer.Slice((int)vtable + slotOffset));
        // An offset of 0 marks an absent field. The field must also fit a 32-bit value inside the
        // object, because every caller reads one there.
        if (field == 0 || field + 4 > objectLength) return -1;
        var position = table + field;
        return position + 4 <= buffer.Length ? position : -1;
    }

    private static bool IsValidTable(ReadOnlySpan<byte> buffer, long table) =>
        table >= 0 && table + 4 <= buffer.Length;
}
