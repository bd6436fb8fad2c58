namespace Valdetec.Core.Manifest;

/// <summary>
/// One entry of a backup's manifest, exactly as stored: the 40-character
/// identifier (which is also the name of the backing file under <c>Files/</c>),
/// the domain and relative path that file applies to, the node-kind flags, and
/// the raw record blob.
/// </summary>
/// <remarks>
/// The record is retained verbatim so it can be copied as is without a
/// reserialize round-trip. <see cref="ParsedRecord"/> is a decoded copy; it is
/// null when the blob could not be decoded.
/// </remarks>
public sealed record ManifestRow(
    FileId Id,
    string Domain,
    string RelativePath,
    long Flags,
    ReadOnlyMemory<byte> Record,
    MbFileRecord? ParsedRecord = null)
{
    /// <summary>The kind of filesystem node this entry represents.</summary>
    public ManifestNodeKind Kind => Flags switch
    {
        1 => ManifestNodeKind.File,
        2 => ManifestNodeKind.Directory,
        4 => ManifestNodeKind.Symlink,
        _ => ManifestNodeKind.Unknown,
    };

    /// <summary>
    /// Prints the blob only as its length and leaves out RelativePath, Flags and ParsedRecord. Kind
    /// shows Unknown for any flag value other than exactly 1, 2 or 4.
    /// </summary>
    public override string ToString()
    {
        return $"ManifestRow {{ Id = {Id}, Kind = {Kind}, Domain = {Domain}, Record = {Record.Length} bytes }}";
    }
}

/// <summary>The node kind a manifest row's Flags column records: 1 file, 2 directory, 4 symlink.</summary>
public enum ManifestNodeKind
{
    Unknown,
    File,
    Directory,
    Symlink,
}
