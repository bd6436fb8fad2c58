using Valdetec.Core.TypedStream;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// The text of a message's attributedBody: a typed-stream NSAttributedString whose string is the
/// first NSString archived in it.
/// </summary>
internal static class AttributedBody
{
    /// <summary>The message text, or null when the bytes are not a readable attributed string.</summary>
    public static string? Text(byte[]? body)
    {
        if (body is not { Length: > 0 })
        {
            return null;
        }

        IReadOnlyList<TypedStreamValue> values;
        try
        {
            values = TypedStreamDecoder.Decode(body);
        }
        catch (TypedStreamFormatException)
        {
            return null;
        }

        foreach (var value in values)
        {
            if (value is TypedStreamValue.Archived { Class.Name: "NSString" or "NSMutableString" } archived
                && archived.Members.OfType<TypedStreamMember.Text>().FirstOrDefault() is { } text)
            {
                return text.Value;
            }
        }

        return null;
    }
}
