namespace Valdetec.Infrastructure.Crypto;

/// <summary>
/// Outcome summary for a manifest database decryption operation.
/// </summary>
/// <param name="DestinationPath">Path to the decrypted database file.</param>
/// <param name="PlaintextLength">Total bytes of the decrypted database.</param>
/// <param name="PageSize">Page size used during decryption.</param>
/// <param name="PageCount">Number of pages in the decrypted database.</param>
public sealed record ManifestDecryptionResult(
    string DestinationPath,
    long PlaintextLength,
    int PageSize,
    long PageCount);
