// Stand-in for the Netimobiledevice library (see README.md): only what Valdetec calls. Parsing is
// handed on to the plist-cil package; the nodes model strings, integers, booleans and
// dictionaries, and other values are left out of the dictionaries built here.
using Claunia.PropertyList;

namespace Netimobiledevice.Plist;

public abstract class PropertyNode
{
}

public sealed class StringNode(string value) : PropertyNode
{
    public string Value { get; } = value;
}

public sealed class IntegerNode(long value) : PropertyNode
{
    public long SignedValue { get; } = value;
}

public sealed class BooleanNode(bool value) : PropertyNode
{
    public bool Value { get; } = value;
}

public sealed class DictionaryNode : PropertyNode
{
    private readonly Dictionary<string, PropertyNode> _items = new(StringComparer.Ordinal);

    internal void Add(string key, PropertyNode value) => _items[key] = value;

    public bool TryGetValue(string key, out PropertyNode? value) =>
        _items.TryGetValue(key, out value);
}

public static class PropertyList
{
    /// <summary>Reads an XML or binary property list.</summary>
    public static PropertyNode LoadFromByteArray(byte[] data)
    {
        NSObject parsed;
        try
        {
            parsed = PropertyListParser.Parse(data);
        }
        catch (PropertyListFormatException error)
        {
            throw new FormatException(error.Message, error);
        }
        return Convert(parsed) ?? throw new NotSupportedException("The property list's root is of a kind this library does not read.");
    }

    private static PropertyNode? Convert(NSObject value)
    {
        switch (value)
        {
            case NSString text:
                return new StringNode(text.Content);
            case NSNumber flag when flag.isBoolean():
                return new BooleanNode(flag.ToBool());
            case NSNumber number when number.isInteger():
                return new IntegerNode(number.ToLong());
            case NSDictionary dictionary:
                var node = new DictionaryNode();
                foreach (var (key, item) in dictionary)
                {
                    if (Convert(item) is { } converted)
                        node.Add(key, converted);
                }
                return node;
            default:
                return null;
        }
    }
}
