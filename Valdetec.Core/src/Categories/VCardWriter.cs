using System.Globalization;
using System.Text;

namespace Valdetec.Core.Categories;

/// <summary>
/// Serializes contacts as vCard 3.0 (RFC 2426) — the universal interchange format:
/// importable into AddressBook, Outlook, Google Contacts, iPhone. Text is escaped per
/// the RFC and long lines are folded at 75 octets. Labels AddressBook grouped into
/// custom sections (“Cases”, “Schools”) are preserved with Apple's
/// <c>item1.X-ABLabel</c> convention, Apple's own extension to letter a label travels
/// with the property.
/// </summary>
public static class VCardWriter
{
    private const int FoldOctets = 75;

    public static void Write(TextWriter writer, IEnumerable<Contact> contacts)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(contacts);
        // Each contact becomes its own BEGIN/END block, in enumeration order.
        foreach (var contact in contacts) Write(writer, contact);
    }

    public static void Write(TextWriter writer, Contact contact) =>
        Write(writer, contact, photo: null);

    public static void Write(TextWriter writer, Contact contact, byte[]? photo)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(contact);

        WriteFolded(writer, "BEGIN:VCARD");
        // 3.0, not 4.0: widest import support (Google, Exchange, iCloud).
        WriteFolded(writer, "VERSION:3.0");
        // All five N components are always written, even when empty, in the order last; first;
        // middle; prefix; suffix.
        WriteFolded(writer,
            $"N:{Escape(contact.LastName)};{Escape(contact.FirstName)};{Escape(contact.MiddleName)};" +
            $"{Escape(contact.Prefix)};{Escape(contact.Suffix)}");
        WriteFolded(writer, "FN:" + Escape(contact.DisplayName));
        if (!string.IsNullOrEmpty(contact.Organization))
        {
            // The department becomes the second ORG component. Its separator ';' stays unescaped,
            // while escaping inside each value keeps their own semicolons from splitting it.
            var dept = string.IsNullOrWhiteSpace(contact.Department) ? string.Empty :
                ";" + Escape(contact.Department!);
            WriteFolded(writer, "ORG:" + Escape(contact.Organization!) + dept);
        }
        if (!string.IsNullOrWhiteSpace(contact.Nickname))
            WriteFolded(writer, "NICKNAME:" + Escape(contact.Nickname!));
        if (!string.IsNullOrWhiteSpace(contact.JobTitle))
            WriteFolded(writer, "TITLE:" + Escape(contact.JobTitle!));
        if (contact.Birthday is { } birthday)
            WriteFolded(writer, "BDAY:" + Birthday(birthday));
        if (!string.IsNullOrWhiteSpace(contact.Note))
            WriteFolded(writer, "NOTE:" + Escape(contact.Note!));
        if (!string.IsNullOrWhiteSpace(contact.ContactIdentifier))
            WriteFolded(writer, "UID:" + Escape(contact.ContactIdentifier!));
        if (contact.ModifiedAt is { } modified)
            // vCard time is UTC ('Z' suffix); vCard 3.0 has no offset form.
            WriteFolded(writer,
                "REV:" + modified.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));

        // One counter spans phones and emails, so item numbers are unique across the card. Only
        // custom-labelled points take one: a custom phone is item1, a later custom email item2.
        var item = 0;
        foreach (var phone in contact.Phones) WritePoint(writer, "TEL", phone, ref item);
        foreach (var email in contact.Emails) WritePoint(writer, "EMAIL", email, ref item);

        // An empty array writes no PHOTO line.
        if (photo is { Length: > 0 })
            WriteFolded(writer, "PHOTO;ENCODING=b;TYPE=" + PhotoType(photo) + ":" + Convert.ToBase64String(photo));
        WriteFolded(writer, "END:VCARD");
    }

    /// <summary>
    /// <paramref name="birthday"/> as a vCard BDAY value: the full date, or for a
    /// birthday stored without a year (year 1604 or earlier) the year-less
    /// <c>"--" month "-" day</c> form.
    /// </summary>
    private static string Birthday(DateTimeOffset birthday) =>
        birthday.Year > 1604
            ? birthday.ToString("yyyy'-'MM'-'dd", CultureInfo.InvariantCulture)
            : birthday.ToString("'--'MM'-'dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The PHOTO type named by the image's signature bytes.
    /// </summary>
    private static string PhotoType(ReadOnlySpan<byte> bytes)
    {
        if (bytes.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47 })) return "PNG";
        if (bytes.StartsWith(new byte[] { 0x47, 0x49, 0x46, 0x38 })) return "GIF";
        // Everything else reads as JPEG.
        return "JPEG";
    }

    private static void WritePoint(TextWriter writer, string property, ContactPoint point, ref int item)
    {
        // vCard 3.0 type names are the comma-separated form.
        var knownType = KnownType(point.Label);
        // Known names are checked first. A null label maps to no known type and falls through to
        // the plain form.
        if (knownType is not null)
        {
            WriteFolded(writer, $"{property};TYPE={knownType}:{Escape(point.Value)}");
            return;
        }
        if (string.IsNullOrEmpty(point.Label))
        {
            WriteFolded(writer, property + ":" + Escape(point.Value));
            return;
        }
        // A point grouped into an AddressBook custom label travels with it, in
        // Apple's convention (the only grouped-property label vCard has).
        item++;
        // Both lines share the itemN prefix, which is how the label is tied to this value.
        WriteFolded(writer, $"item{item}.{property}:{Escape(point.Value)}");
        WriteFolded(writer, $"item{item}.X-ABLabel:{Escape(point.Label)}");
    }

    /// <summary>AddressBook's user type names that RFC 6350 also defines.</summary>
    private static string? KnownType(string? label) => label switch
    {
        "Mobile" or "iPhone" => "CELL",
        "Home" => "HOME",
        "Work" => "WORK",
        "Main" => "MAIN",
        "Home Fax" or "Work Fax" => "FAX",
        "Pager" => "PAGER",
        _ => null,
    };

    /// <summary>RFC 2426 escaping: the four structural characters.</summary>
    private static string Escape(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var builder = new StringBuilder(value.Length + 8);
        foreach (var ch in value)
        {
            switch (ch)
            {
                // Dropping CR turns a CRLF break into the single \n escape below, not \r plus \n.
                case '\r':
                    break; // Normalized away, not escaped.
                case '\\':
                    builder.Append("\\\\");
                    break;
                case ';':
                    builder.Append("\\;");
                    break;
                case ',':
                    builder.Append("\\,");
                    break;
                case '\n':
                    builder.Append("\\n");
                    break;
                default:
                    builder.Append(ch);
                    break;
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Writes a content line folded to 75 octets: each continuation line is
    /// prefixed with a single space (unfolding strips it, RFC 2426 § 2.6), and a
    /// multi-byte sequence is never split across lines.
    /// </summary>
    private static void WriteFolded(TextWriter writer, string line)
    {
        var lineOctets = 0;
        var from = 0;
        var index = 0;
        foreach (var rune in line.EnumerateRunes())
        {
            var octets = rune.Utf8SequenceLength;
            // Fold only when this rune would push the line past 75 octets, and only if the segment
            // already holds a rune, so no empty segment is written. An 80-character ASCII line
            // becomes 75 characters, CRLF, then a space and the last 5.
            if (lineOctets + octets > FoldOctets && index > from)
            {
                // Emit everything before the current rune. The rune starts the next line, so a
                // multi-byte sequence stays whole.
                writer.Write(line.AsSpan(from, index - from));
                writer.Write("\r\n ");
                from = index;
                // Continuation lines therefore carry at most 74 content octets after the leading
                // space.
                lineOctets = 1; // The folding space counts toward the 75.
            }
            lineOctets += octets;
            // Index is in UTF-16 units because the string is sliced by char, so a surrogate pair
            // moves it by 2.
            index += rune.Utf16SequenceLength;
        }
        writer.Write(line.AsSpan(from));
        writer.Write("\r\n");
    }
}
