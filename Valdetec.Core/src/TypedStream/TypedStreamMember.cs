namespace Valdetec.Core.TypedStream;

/// <summary>A member value decoded from a typed-stream byte sequence.</summary>
public abstract record TypedStreamMember
{
    /// <summary>
    /// The private constructor means only the nested records can derive from this type, so decoding
    /// code matching on them can rely on this fixed set of cases. Record equality on Bytes compares
    /// the ReadOnlyMemory views, meaning the same array, offset and length, not the byte contents.
    /// </summary>
    private TypedStreamMember()
    {
    }

    /// <summary>Text content.</summary>
    /// <param name="Value">Decoded string.</param>
    public sealed record Text(string Value) : TypedStreamMember;

    /// <summary>Signed 64-bit integer.</summary>
    /// <param name="Value">Decoded integer.</param>
    public sealed record SignedInteger(long Value) : TypedStreamMember;

    /// <summary>Unsigned 64-bit integer.</summary>
    /// <param name="Value">Decoded integer.</param>
    public sealed record UnsignedInteger(ulong Value) : TypedStreamMember;

    /// <summary>IEEE 754 32-bit floating-point number (single precision).</summary>
    /// <param name="Value">Decoded value.</param>
    public sealed record SinglePrecision(float Value) : TypedStreamMember;

    /// <summary>IEEE 754 64-bit floating-point number (double precision).</summary>
    /// <param name="Value">Decoded value.</param>
    public sealed record DoublePrecision(double Value) : TypedStreamMember;

    /// <summary>Single opaque byte not further interpreted.</summary>
    /// <param name="Value">Byte value.</param>
    public sealed record UnknownByte(byte Value) : TypedStreamMember;

    /// <summary>Opaque byte blob.</summary>
    /// <param name="Value">The raw bytes.</param>
    public sealed record Bytes(ReadOnlyMemory<byte> Value) : TypedStreamMember;

    /// <summary>Reference to a class descriptor.</summary>
    /// <param name="Value">Referenced class descriptor.</param>
    public sealed record ClassRef(TypedStreamClass Value) : TypedStreamMember;
}
