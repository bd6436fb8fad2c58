using System.Security.Cryptography;
using System.Text;
using Valdetec.Core.Errors;

namespace Valdetec.Core.Manifest;

/// <summary>
/// The identifier of a backed-up file: the SHA-1 of the domain and relative path
/// joined by a hyphen, stored as 40 lowercase hexadecimal characters and used to
/// name the stored file.
/// </summary>
public readonly struct FileId : IEquatable<FileId>
{
    public const int Length = 40;

    /// <summary>
    /// Null only in default(FileId). IsValid tells that case apart, while Hex reports it as empty.
    /// </summary>
    private readonly string? _hex;

    private FileId(string hex) => _hex = hex;

    /// <summary>The lowercase hexadecimal form, forty characters.</summary>
    public string Hex => _hex ?? string.Empty;

    /// <summary>
    /// The two-character leading path segment under which the stored file resides;
    /// backing files live at Files/&lt;Shard&gt;/&lt;Hex&gt;.
    /// </summary>
    public string Shard => Hex.Length < 2 ? string.Empty : Hex[..2];

    public bool IsValid => _hex is not null;

    public static bool operator ==(FileId left, FileId right) => left.Equals(right);

    public static bool operator !=(FileId left, FileId right) => !left.Equals(right);

    public static bool TryParse(ReadOnlySpan<char> text, out FileId id)
    {
        if (text.Length != Length)
        {
            id = default;
            return false;
        }
        foreach (var c in text)
        {
            // Uppercase hex is rejected, so parsed ids compare ordinally equal to the lowercase
            // ids FromPath produces.
            if (c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
            {
                id = default;
                return false;
            }
        }
        id = new FileId(text.ToString());
        return true;
    }

    public static FileId Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!TryParse(text, out var id))
        {
            // At most 64 characters of the offending text go into the error, however long the
            // input is.
            throw new BackupFormatException(
                BackupErrorCode.InvalidFileId,
                "Backup manifest contains a malformed file identifier; expected 40 lowercase hex characters.",
                text.Length <= 64 ? text : text[..64]);
        }
        return id;
    }

    /// <summary>Derives the identifier from a file's domain and relative path.</summary>
    public static FileId FromPath(string domain, string relativePath)
    {
        ArgumentNullException.ThrowIfNull(domain);
        ArgumentNullException.ThrowIfNull(relativePath);
        // The hash covers the exact UTF-8 bytes. Any difference in case, separators or
        // normalization of domain or path yields a different id. Empty parts still get the hyphen.
        var bytes = Encoding.UTF8.GetBytes(domain + "-" + relativePath);
        var hash = SHA1.HashData(bytes);
        return new FileId(Convert.ToHexStringLower(hash));
    }

    /// <summary>
    /// Ordinal comparison of lowercase hex. Two default ids are equal to each other and to no valid
    /// id.
    /// </summary>
    public bool Equals(FileId other) => string.Equals(_hex, other._hex, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is FileId id && Equals(id);

    public override int GetHashCode() => _hex is null ? 0 : string.GetHashCode(_hex, StringComparison.Ordinal);

    public override string ToString() => Hex;
}
