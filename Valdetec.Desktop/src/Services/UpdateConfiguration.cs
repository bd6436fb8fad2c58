using System.Text.Json;
using Serilog;
using Valdetec.Core.Crypto;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Where an edition that checks for updates finds its signed manifest, which channel it follows,
/// and the public keys the manifest may be signed with. Read from <c>updates.json</c> beside the
/// program:
/// <code>{ "manifestUri": "https://…/manifest.json", "channel": "stable", "publicKeys": { "key-1": "base64 SubjectPublicKeyInfo" } }</code>
/// </summary>
public sealed class UpdateConfiguration
{
    public UpdateConfiguration(Uri manifestUri, string channel, IReadOnlyDictionary<string, byte[]> manifestPublicKeys)
    {
        ArgumentNullException.ThrowIfNull(manifestUri);
        ArgumentException.ThrowIfNullOrWhiteSpace(channel);
        ArgumentNullException.ThrowIfNull(manifestPublicKeys);
        if (!UpdateUriPolicy.IsTrusted(manifestUri))
            throw new ArgumentException("The update manifest address is not trusted.", nameof(manifestUri));
        ManifestUri = manifestUri;
        Channel = channel;
        ManifestPublicKeys = manifestPublicKeys;
    }

    public Uri ManifestUri { get; }

    public string Channel { get; }

    /// <summary>The manifest signing keys by key id, each a SubjectPublicKeyInfo.</summary>
    public IReadOnlyDictionary<string, byte[]> ManifestPublicKeys { get; }

    /// <summary>A key id is 1 to 64 ASCII letters, digits, dots, dashes or underscores.</summary>
    public static bool IsKeyId(string? value) =>
        value is { Length: >= 1 and <= 64 }
        && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '.' or '-' or '_');

    /// <summary>The configuration in <paramref name="path"/>, or null when there is none or it is unusable.</summary>
    public static UpdateConfiguration? Load(string path)
    {
        if (!File.Exists(path))
            return null;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            var keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (var key in root.GetProperty("publicKeys").EnumerateObject())
            {
                if (!IsKeyId(key.Name))
                    throw new InvalidDataException("An update key id is malformed.");
                keys[key.Name] = Convert.FromBase64String(key.Value.GetString() ?? string.Empty);
            }
            if (keys.Count == 0)
                throw new InvalidDataException("No update signing key is configured.");
            return new UpdateConfiguration(
                new Uri(root.GetProperty("manifestUri").GetString() ?? string.Empty, UriKind.Absolute),
                root.GetProperty("channel").GetString() ?? string.Empty,
                keys);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
            or KeyNotFoundException or InvalidOperationException or FormatException or UriFormatException
            or ArgumentException or InvalidDataException)
        {
            Log.Warning(exception, "The update configuration in {Path} is unusable; updates stay off.", path);
            return null;
        }
    }
}
