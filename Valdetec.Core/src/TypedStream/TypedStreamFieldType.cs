namespace Valdetec.Core.TypedStream;

/// <summary>
/// One field of a type declaration: its kind, the byte count of an array field, the class name a
/// class definition stores in the types table, and the declaration byte it was read from.
/// </summary>
internal readonly record struct TypedStreamFieldType(TypedStreamFieldKind Kind, int ArrayLength, string? Text, byte Raw)
{
    /// <summary>Maps one type-encoding character, e.g. '@' object, '+' string, 'i' signed integer.</summary>
    public static TypedStreamFieldType FromByte(byte value) => new(value switch
    {
        (byte)'@' => TypedStreamFieldKind.Object,
        (byte)'+' => TypedStreamFieldKind.Utf8String,
        (byte)'*' => TypedStreamFieldKind.EmbeddedData,
        (byte)'f' => TypedStreamFieldKind.Float,
        (byte)'d' => TypedStreamFieldKind.Double,
        (byte)'c' or (byte)'i' or (byte)'l' or (byte)'q' or (byte)'s' => TypedStreamFieldKind.SignedInt,
        (byte)'C' or (byte)'I' or (byte)'L' or (byte)'Q' or (byte)'S' => TypedStreamFieldKind.UnsignedInt,
        _ => TypedStreamFieldKind.Unknown,
    }, 0, null, value);
}
