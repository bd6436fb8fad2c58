using Valdetec.Core.Search;

namespace Valdetec.Core.Categories;

/// <summary>
/// Finds the address-book contact behind a message or call handle: an email address compared
/// without case, or a phone number compared by its digits, where the last nine digits also match
/// a number written with or without its country code.
/// </summary>
public sealed class HandleResolver
{
    private const int TailDigits = 9;

    private readonly Dictionary<string, Contact> _emails = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Contact> _numbers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Contact?> _tails = new(StringComparer.Ordinal);

    private HandleResolver()
    {
    }

    public static HandleResolver Build(IReadOnlyList<Contact> contacts)
    {
        ArgumentNullException.ThrowIfNull(contacts);
        var resolver = new HandleResolver();
        foreach (var contact in contacts)
        {
            foreach (var email in contact.Emails)
                resolver._emails.TryAdd(email.Value.Trim(), contact);
            foreach (var phone in contact.Phones)
            {
                var digits = SearchWords.DigitsOf(phone.Value);
                if (digits.Length == 0) continue;
                resolver._numbers.TryAdd(digits, contact);
                if (digits.Length >= TailDigits)
                {
                    // A tail two different contacts share is ambiguous and matches neither.
                    var tail = digits[^TailDigits..];
                    resolver._tails[tail] = resolver._tails.TryGetValue(tail, out var other) && other != contact ? null : contact;
                }
            }
        }
        return resolver;
    }

    /// <summary>An email address, or a phone number: digits with the usual separators, at least three of them.</summary>
    public static bool LooksLikeHandle(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim();
        var at = text.IndexOf('@');
        if (at > 0 && at < text.Length - 1 && !text.Contains(' ')) return true;
        var digits = 0;
        foreach (var c in text)
        {
            if (char.IsAsciiDigit(c)) digits++;
            else if (c is not ('+' or ' ' or '-' or '(' or ')' or '.')) return false;
        }
        return digits >= 3;
    }

    /// <summary>The contact behind <paramref name="handle"/>, or null when none matches.</summary>
    public Contact? ResolveContact(string? handle)
    {
        if (string.IsNullOrWhiteSpace(handle)) return null;
        var text = handle.Trim();
        if (text.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) text = text[7..];
        if (text.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) text = text[4..];
        if (text.Contains('@')) return _emails.GetValueOrDefault(text);
        var digits = SearchWords.DigitsOf(text);
        if (digits.Length == 0) return null;
        if (_numbers.TryGetValue(digits, out var contact)) return contact;
        return digits.Length >= TailDigits ? _tails.GetValueOrDefault(digits[^TailDigits..]) : null;
    }

    /// <summary>The name of the contact behind <paramref name="handle"/>, or null when none matches.</summary>
    public string? Resolve(string handle) => ResolveName(handle);

    /// <summary>The name of the contact behind <paramref name="handle"/>, or null when none matches or it is null.</summary>
    public string? ResolveName(string? handle) =>
        ResolveContact(handle) is { } contact && !string.IsNullOrWhiteSpace(contact.DisplayName) ? contact.DisplayName : null;
}
