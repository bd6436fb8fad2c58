namespace Valdetec.Core.Plist;

/// <summary>
/// A decoded property-list value, independent of whether it came from XML or binary.
/// </summary>
/// <remarks>
/// Keeping one model for both encodings is what lets scanners return the same result shapes for
/// <c>com.apple.dock.plist</c> (binary) and <c>com.apple.spaces.plist</c> (XML).
/// </remarks>
public abstract record PlistValue
{
    /// <summary>
    /// The private protected constructor keeps subclasses inside this assembly, so code switching
    /// over value kinds only meets kinds defined there.
    /// </summary>
    private protected PlistValue()
    {
    }
}

/// <summary>Key/value mapping. Keys are unique; string comparison is ordinal to match the plist format.</summary>
public sealed record PlistDict(IReadOnlyDictionary<string, PlistValue> Items) : PlistValue;

/// <summary>Ordered sequence.</summary>
public sealed record PlistArray(IReadOnlyList<PlistValue> Items) : PlistValue;

/// <summary>Text string.</summary>
public sealed record PlistString(string Value) : PlistValue;

/// <summary>Opaque bytes, e.g. Carbon Aliases.</summary>
public sealed record PlistData(ReadOnlyMemory<byte> Bytes) : PlistValue;

/// <summary>Signed integer.</summary>
public sealed record PlistInteger(long Value) : PlistValue;

/// <summary>Floating-point number (4- or 8-byte real).</summary>
public sealed record PlistReal(double Value) : PlistValue;

/// <summary>Boolean.</summary>
public sealed record PlistBool(bool Value) : PlistValue;

/// <summary>Date, stored in the file as seconds since 2001-01-01 UTC.</summary>
public sealed record PlistDate(DateTimeOffset Value) : PlistValue;

/// <summary>Keyed-archiver object reference (binary plists only).</summary>
public sealed record PlistUid(ulong Value) : PlistValue;

/// <summary>The null singleton (binary plists only).</summary>
public sealed record PlistNull : PlistValue
{
    public static PlistNull Instance { get; } = new();

    private PlistNull()
    {
    }
}
