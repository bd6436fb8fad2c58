using System.Globalization;
using System.Xml;
using Valdetec.Core.Errors;
using Valdetec.Core.Plist;

namespace Valdetec.Infrastructure.Plist;

/// <summary>
/// Reads a property list file, binary or XML, into the shared plist model.
/// </summary>
public static class PlistDocumentReader
{
    /// <summary>Decodes <paramref name="bytes"/>; a file that is not a readable plist throws a <see cref="BackupFormatException"/> naming <paramref name="name"/>.</summary>
    public static PlistValue Read(ReadOnlyMemory<byte> bytes, PlistLimits? limits, string name)
    {
        // A null limit set falls back to the defaults, so callers may pass null.
        limits ??= PlistLimits.Default;
        try
        {
            // Binary input goes straight to the binary parser with the limits; the byte-size check
            // that follows applies to XML input only.
            if (BinaryPlistReader.IsBinaryPlist(bytes.Span))
            {
                return BinaryPlistReader.Parse(bytes, limits);
            }

            // Checked before the bytes are copied into a stream, so oversized XML is rejected
            // without allocating a second copy.
            if (bytes.Length > limits.MaxBytes)
            {
                throw new PlistFormatException($"The plist of {bytes.Length} bytes exceeds the {limits.MaxBytes} byte limit.");
            }

            return ReadXml(bytes, limits);
        }
        catch (Exception exception) when (exception is PlistFormatException or XmlException or FormatException or OverflowException)
        {
            // Only plist, XML, number-format and overflow failures are wrapped; any other
            // exception passes through unchanged.
            throw new BackupFormatException(BackupErrorCode.ManifestCorrupt, "'" + name + "' is not a readable property list.", name, exception);
        }
    }

    private static PlistValue ReadXml(ReadOnlyMemory<byte> bytes, PlistLimits limits)
    {
        // DTDs are ignored and no resolver is set, so no entity or external resource is fetched.
        // Whitespace is ignored because the element walk below expects the reader to land on
        // elements, and a whitespace node between values would fail those checks.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            IgnoreWhitespace = true,
        };
        // The bytes are copied into a read-only stream.
        using var stream = new MemoryStream(bytes.ToArray(), false);
        using var reader = XmlReader.Create(stream, settings);
        // Skips the declaration and DOCTYPE to reach the root element.
        reader.MoveToContent();
        if (reader.NodeType != XmlNodeType.Element || reader.Name != "plist")
        {
            throw new PlistFormatException("The document has no plist element.");
        }

        // An empty <plist/>, <plist></plist>, or text before the first element all count as
        // holding no value. Only the first value is read, and anything after it is not looked at.
        if (reader.IsEmptyElement || !reader.Read() || reader.NodeType != XmlNodeType.Element)
        {
            throw new PlistFormatException("The plist element holds no value.");
        }

        // Shared by reference across the whole recursion, so the object limit counts every value
        // in the document, not per container.
        var objects = 0;
        return ReadValue(reader, limits, 0, ref objects);
    }

    /// <summary>Reads the element the reader is on and leaves the reader after its end.</summary>
    private static PlistValue ReadValue(XmlReader reader, PlistLimits limits, int depth, ref int objects)
    {
        // The root is depth 0. With a MaxDepth of 2, depths 0, 1 and 2 are read, and a third level
        // of nesting fails.
        if (depth > limits.MaxDepth)
        {
            throw new PlistFormatException("The plist is nested deeper than allowed.");
        }

        // Every value element counts, leaves included. Keys do not count.
        if (++objects > limits.MaxObjects)
        {
            throw new PlistFormatException("The plist holds more objects than allowed.");
        }

        switch (reader.Name)
        {
            case "dict":
            {
                // Keys compare ordinally, so case differences make distinct keys.
                var items = new Dictionary<string, PlistValue>(StringComparer.Ordinal);
                // A self-closing <dict/> has no end tag, so one Read moves past it.
                if (reader.IsEmptyElement)
                {
                    reader.Read();
                    return new PlistDict(items);
                }

                reader.Read();
                while (reader.NodeType != XmlNodeType.EndElement)
                {
                    if (reader.NodeType != XmlNodeType.Element || reader.Name != "key")
                    {
                        throw new PlistFormatException("A dict entry has no key.");
                    }

                    // This leaves the reader past </key>, on whatever follows it.
                    var key = reader.ReadElementContentAsString();
                    // Another key, text, or the dict's end tag straight after a key means the
                    // value is missing.
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        throw new PlistFormatException("The key '" + key + "' has no value.");
                    }

                    // A repeated key replaces the earlier value, so the last one wins.
                    items[key] = ReadValue(reader, limits, depth + 1, ref objects);
                }

                // Consumes </dict>, so the reader ends after the element, as the contract above
                // requires.
                reader.Read();
                return new PlistDict(items);
            }
            case "array":
            {
                var items = new List<PlistValue>();
                if (reader.IsEmptyElement)
                {
                    reader.Read();
                    return new PlistArray(items);
                }

                reader.Read();
                while (reader.NodeType != XmlNodeType.EndElement)
                {
                    items.Add(ReadValue(reader, limits, depth + 1, ref objects));
                }

                reader.Read();
                return new PlistArray(items);
            }
            case "true":
            case "false":
            {
                var value = reader.Name == "true";
                // Skip moves past both <true/> and <true></true>.
                reader.Skip();
                return new PlistBool(value);
            }
            case "string":
                return new PlistString(reader.ReadElementContentAsString());
            case "integer":
                // Only a leading sign is allowed, so "-42" parses but "4.2" or "1e3" fails. The
                // Trim is there because these styles admit no surrounding whitespace. A value
                // outside the long range throws OverflowException, which Read wraps.
                return new PlistInteger(long.Parse(reader.ReadElementContentAsString().Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture));
            case "real":
                return new PlistReal(double.Parse(reader.ReadElementContentAsString().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture));
            case "date":
                // A date with no offset is read as UTC, and every result is shifted to offset
                // zero.
                return new PlistDate(DateTimeOffset.Parse(reader.ReadElementContentAsString().Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal));
            case "data":
            {
                var text = reader.ReadElementContentAsString();
                // All whitespace is removed before decoding. Invalid base64 throws
                // FormatException, which Read wraps.
                return new PlistData(Convert.FromBase64String(string.Concat(text.Where(c => !char.IsWhiteSpace(c)))));
            }
            default:
                // This includes a key element found inside an array.
                throw new PlistFormatException("Unknown plist element '" + reader.Name + "'.");
        }
    }
}
