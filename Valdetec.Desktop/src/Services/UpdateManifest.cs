using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valdetec.Desktop.Services;

/// <summary>The canonical Valdetec app-update manifest, the single JSON document the
/// signature covers. This type is the wire contract: the manifest is serialized to canonical
/// bytes (<see cref="ToCanonicalUtf8Bytes"/>) and those bytes are signed and verified, so the
/// 11 properties, their names, and their order must not change without versioning the format.
/// <para/>
/// Serialization is source-generated (<see cref="UpdateManifestJsonContext"/>), so no
/// reflection-based JSON is needed.</summary>
internal sealed record UpdateManifestFile(
    int SchemaVersion,
    string? Product,
    string? Channel,
    string? Version,
    string? PublishedAt,
    string? PackageUri,
    long SizeBytes,
    string? Sha256,
    string? ReleaseNotesUri,
    string? SigningKeyId,
    string? Signature)
{
    /// <summary>The single, deterministic byte representation of <paramref name="manifest"/>
    /// that is signed and verified. Compact, indentation-free UTF-8 JSON without a
    /// byte-order mark. The properties serialize in declaration order with camelCase names.</summary>
    public static byte[] ToCanonicalUtf8Bytes(UpdateManifestFile manifest) =>
        JsonSerializer.SerializeToUtf8Bytes(manifest, UpdateManifestJsonContext.Default.UpdateManifestFile);
}

/// <summary>Source-generated JSON serialization for the canonical update manifest.
/// The camelCase policy maps <c>SchemaVersion</c> to <c>"schemaVersion"</c>, and so on;
/// null strings serialize as JSON null.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(UpdateManifestFile))]
internal sealed partial class UpdateManifestJsonContext : JsonSerializerContext;
