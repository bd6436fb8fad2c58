using Valdetec.Core.Catalog;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One row of the file table, shaped for display. A <see cref="BackupEntry"/>
/// is already flat and this only reformats — it never queries.
/// </summary>
public sealed class FileRowViewModel
{
    /// <summary>Wraps one catalog entry for display.</summary>
    public FileRowViewModel(BackupEntry entry)
    {
        // entry must not be null, because every property reads through it.
        Entry = entry;
    }

    /// <summary>The catalog row this view is built on.</summary>
    public BackupEntry Entry { get; }

    /// <summary>The catalog id of the row.</summary>
    public long Id => Entry.Id;

    /// <summary>The file's last path component.</summary>
    public string Name => Entry.Name;

    /// <summary>The backup domain the file belongs to, such as CameraRollDomain.</summary>
    public string Domain => Entry.Domain;

    /// <summary>The file's path inside its domain.</summary>
    public string RelativePath => Entry.RelativePath;

    /// <summary>The content's 40-hex-digit file ID, or "" for rows without content.</summary>
    public string FileIdText => Entry.FileId?.Hex ?? string.Empty;

    /// <summary>True for the rows that contain other rows.</summary>
    public bool IsContainer => Entry.IsContainer;

    /// <summary>
    /// What the row is, in words: the human label for the rows that have one,
    /// the uppercased extension for the rest, "File" when there is no extension.
    /// </summary>
    public string TypeText => Entry.Kind switch
    {
        NodeKind.Backup => "Backup",
        NodeKind.Group => "Category",
        NodeKind.Domain => "Domain",
        NodeKind.SynthesizedDirectory => "Folder",
        NodeKind.Directory => "Folder",
        NodeKind.Symlink => "Link",
        _ => Extension is { Length: > 0 } extension ? extension.ToUpperInvariant() + " file" : "File"
    };

    /// <summary>The file's size; a folder's is the cached sum of its descendants.</summary>
    public string SizeText => Entry.Kind == NodeKind.Symlink
        ? "—"
        : SizeFormat.Bytes(Entry.Size);

    /// <summary>When the phone last recorded the file changing.</summary>
    public string ModifiedText => SizeFormat.DateTime(Entry.Modified);

    /// <summary>How many files a folder contains; blank for everything else.</summary>
    public string ContentsText => Entry.IsContainer
        ? SizeFormat.Count(Entry.FileCount) + (Entry.FileCount == 1 ? " file" : " files")
        : string.Empty;

    /// <summary>Whether the catalog recorded a protection class for the file.</summary>
    public bool IsEncrypted => Entry.HasKey;

    /// <summary>The glyph for the file's type.</summary>
    public Symbol IconSymbol => Icons.ForKind(Entry.Kind);

    /// <summary>
    /// What a screen reader says for the row: name, type, size, modified, where.
    /// Keyed off <b>this</b> row.
    /// </summary>
    public string AutomationName =>
        $"{Name}, {TypeText}, {SizeText}, modified {ModifiedText}, in {Domain}";

    /// <summary>
    /// Used only by TypeText. It returns null when the name has no usable extension, so the row
    /// reads "File".
    /// </summary>
    private string? Extension
    {
        get
        {
            // The last dot is used, so "archive.tar.gz" yields "gz" and reads "GZ file".
            int dot = Name.LastIndexOf('.');
            // A leading dot (".profile", dot at 0) is not an extension, and neither is a trailing
            // one ("notes."). Both give null. "photo.jpg" gives "jpg", which reads "JPG file".
            return dot > 0 && dot < Name.Length - 1 ? Name[(dot + 1)..] : null;
        }
    }

    /// <summary>The row reads as its name, which is what a screen reader announces.</summary>
    public override string ToString() => Name;
}
