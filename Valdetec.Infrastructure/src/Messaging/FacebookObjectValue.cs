/*
 * Represents one decoded archive node as an immutable tagged value: Kind says which property
 * carries data, and the others keep defaults such as empty lists, null or zero. Instances come
 * only from the static factories, which the decoder calls as it reads. Maps keep their entries as
 * an ordered list with duplicates. TextField, IntegerField, BooleanField, MapField and ListField
 * go through Field, which tries the exact key first and then type-prefixed keys. DictionaryPairs
 * rebuilds keyed collections stored as NS.key. and NS.object. entries.
 */
using System.Linq;

namespace Valdetec.Infrastructure.Messaging;

internal sealed class FacebookObjectValue
{
    /// <summary>
    /// Shared empty defaults, so Items and Entries are never null for any kind.
    /// </summary>
    private static readonly IReadOnlyList<FacebookObjectValue> NoItems = [];

    private static readonly IReadOnlyList<KeyValuePair<string, FacebookObjectValue>> NoEntries = [];

    /// <summary>
    /// One shared instance stands for every MessagePack nil.
    /// </summary>
    internal static readonly FacebookObjectValue Nil = new(FacebookObjectKind.Null);

    /// <summary>
    /// Lowercase names that IsTypePrefix accepts as prefixes; any other prefix must begin with an
    /// uppercase ASCII letter.
    /// </summary>
    private static readonly HashSet<string> PrimitivePrefixes =
    [
        "bool", "char", "double", "float", "int", "long", "short", "unsigned",
        "size_t", "int8_t", "int16_t", "int32_t", "int64_t", "uint8_t", "uint16_t", "uint32_t", "uint64_t"
    ];

    private FacebookObjectValue(FacebookObjectKind kind)
    {
        Kind = kind;
    }

    public FacebookObjectKind Kind { get; }

    public IReadOnlyList<FacebookObjectValue> Items { get; private init; } = NoItems;

    public IReadOnlyList<KeyValuePair<string, FacebookObjectValue>> Entries { get; private init; } = NoEntries;

    public bool Boolean { get; private init; }

    public long Integer { get; private init; }

    public double Float { get; private init; }

    public string? Text { get; private init; }

    public byte[]? Data { get; private init; }

    public int ExtensionCode { get; private init; }

    public string? ClassName { get; private init; }

    public bool IsNull => Kind is FacebookObjectKind.Null;

    /// <summary>
    /// Integer 42 gives "42", non-blank text is returned as it is, and everything else gives null.
    /// </summary>
    public string? Identifier => Kind switch
    {
        FacebookObjectKind.Integer => Integer.ToString(System.Globalization.CultureInfo.InvariantCulture),
        FacebookObjectKind.Text when string.IsNullOrWhiteSpace(Text) is false => Text,
        _ => null
    };

    internal static FacebookObjectValue FromBoolean(bool value) => new(FacebookObjectKind.Boolean) { Boolean = value };

    internal static FacebookObjectValue FromInteger(long value) => new(FacebookObjectKind.Integer) { Integer = value };

    internal static FacebookObjectValue FromFloat(double value) => new(FacebookObjectKind.Float) { Float = value };

    internal static FacebookObjectValue FromText(string value) => new(FacebookObjectKind.Text) { Text = value };

    internal static FacebookObjectValue FromData(byte[] value) => new(FacebookObjectKind.Data) { Data = value };

    internal static FacebookObjectValue FromExtension(int code, byte[] value) =>
        new(FacebookObjectKind.Extension) { ExtensionCode = code, Data = value };

    internal static FacebookObjectValue FromArray(IReadOnlyList<FacebookObjectValue> items, string? className = null) =>
        new(FacebookObjectKind.Array) { Items = items, ClassName = className };

    internal static FacebookObjectValue FromMap(IReadOnlyList<KeyValuePair<string, FacebookObjectValue>> entries)
    {
        // Takes the class name from the first $__FB_class entry whose value is text; a non-text
        // class entry is skipped and the scan continues.
        string? className = null;
        foreach (KeyValuePair<string, FacebookObjectValue> entry in entries)
        {
            if (entry.Key.Equals("$__FB_class", StringComparison.Ordinal) &&
                entry.Value.Kind is FacebookObjectKind.Text)
            {
                className = entry.Value.Text;
                break;
            }
        }

        return new FacebookObjectValue(FacebookObjectKind.Map)
        {
            Entries = entries,
            ClassName = className
        };
    }

    public FacebookObjectValue? Field(string name)
    {
        // A null or empty name throws ArgumentException.
        ArgumentException.ThrowIfNullOrEmpty(name);
        if (Kind is not FacebookObjectKind.Map)
        {
            return null;
        }

        foreach (KeyValuePair<string, FacebookObjectValue> entry in Entries)
        {
            if (entry.Key.Equals(name, StringComparison.Ordinal))
            {
                return entry.Value;
            }
        }

        // Failing an exact match, a key that ends in name counts when its prefix ends with '*'
        // (returned at once) or looks like a type. For "name", "NSString*name" matches at once,
        // "Foo_name" is kept as a fallback, and "username" is skipped because "user" is neither
        // capitalised nor a primitive name. A later '*' match still beats an earlier typed one.
        FacebookObjectValue? typed = null;
        foreach (KeyValuePair<string, FacebookObjectValue> entry in Entries)
        {
            string key = entry.Key;
            if (key.Length <= name.Length || key.EndsWith(name, StringComparison.Ordinal) is false)
            {
                continue;
            }

            string prefix = key[..^name.Length];
            if (prefix.EndsWith('*'))
            {
                return entry.Value;
            }

            if (typed is null && IsTypePrefix(prefix))
            {
                typed = entry.Value;
            }
        }

        return typed;
    }

    public string? TextField(string name)
    {
        FacebookObjectValue? value = Field(name);
        // Blank or whitespace-only text is treated as absent.
        return value?.Kind is FacebookObjectKind.Text && string.IsNullOrWhiteSpace(value.Text) is false
            ? value.Text
            : null;
    }

    public long? IntegerField(string name)
    {
        FacebookObjectValue? value = Field(name);
        // A finite Float inside long's range is truncated toward zero, so 3.9 gives 3; NaN,
        // infinities, other kinds and missing fields give null.
        return value?.Kind switch
        {
            FacebookObjectKind.Integer => value.Integer,
            FacebookObjectKind.Float when double.IsFinite(value.Float) &&
                                           value.Float >= long.MinValue &&
                                           value.Float <= long.MaxValue => (long)value.Float,
            _ => null
        };
    }

    public bool? BooleanField(string name)
    {
        FacebookObjectValue? value = Field(name);
        // Integer 0 reads as false and any other integer as true; other kinds give null.
        return value?.Kind switch
        {
            FacebookObjectKind.Boolean => value.Boolean,
            FacebookObjectKind.Integer => value.Integer is not 0,
            _ => null
        };
    }

    public FacebookObjectValue? MapField(string name)
    {
        FacebookObjectValue? value = Field(name);
        return value?.Kind is FacebookObjectKind.Map ? value : null;
    }

    public IReadOnlyList<FacebookObjectValue> ListField(string name)
    {
        FacebookObjectValue? value = Field(name);
        // A missing or non-array field gives the shared empty list, never null.
        return value?.Kind is FacebookObjectKind.Array ? value.Items : NoItems;
    }

    public IEnumerable<KeyValuePair<FacebookObjectValue, FacebookObjectValue>> DictionaryPairs()
    {
        if (Kind is not FacebookObjectKind.Map)
        {
            yield break;
        }

        // Pairs each NS.key.<suffix> entry with the NS.object.<suffix> entry of the same suffix,
        // such as NS.key.0 with NS.object.0, and yields lazily in key order. Keys without a
        // matching object are skipped, and for a repeated object suffix the last entry wins.
        Dictionary<string, FacebookObjectValue> objects = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, FacebookObjectValue> entry in Entries)
        {
            if (entry.Key.StartsWith("NS.object.", StringComparison.Ordinal))
            {
                objects[entry.Key["NS.object.".Length..]] = entry.Value;
            }
        }

        foreach (KeyValuePair<string, FacebookObjectValue> entry in Entries)
        {
            if (entry.Key.StartsWith("NS.key.", StringComparison.Ordinal) &&
                objects.TryGetValue(entry.Key["NS.key.".Length..], out FacebookObjectValue? pairedValue))
            {
                yield return new KeyValuePair<FacebookObjectValue, FacebookObjectValue>(entry.Value, pairedValue);
            }
        }
    }

    /// <summary>
    /// The prefix must be ASCII letters, digits or underscores and must start with an uppercase
    /// letter or equal a primitive name, so "Foo_" and "int" pass and "user" fails.
    /// </summary>
    private static bool IsTypePrefix(string prefix) =>
        prefix.Length > 0 &&
        prefix.All(static character => char.IsAsciiLetterOrDigit(character) || character is '_') &&
        (char.IsAsciiLetterUpper(prefix[0]) || PrimitivePrefixes.Contains(prefix));
}
