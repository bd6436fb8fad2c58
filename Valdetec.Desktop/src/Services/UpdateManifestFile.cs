/*
 * Holds one update manifest as an immutable positional record: its package location, size, SHA-256
 * digest and signature fields.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Dates and URIs stay plain strings, and nothing here parses or checks them.
/// </summary>
internal sealed record UpdateManifestFile(
    int SchemaVersion,
    string Product,
    string Channel,
    string Version,
    string PublishedAt,
    string PackageUri,
    long SizeBytes,
    string Sha256,
    string ReleaseNotesUri,
    string SigningKeyId,
    string Signature);
