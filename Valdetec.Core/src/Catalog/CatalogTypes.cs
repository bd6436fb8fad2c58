/*
 * Node kinds for the backup tree and the keys listings sort by. Aliases share values, so Backup
 * and DomainGroup both equal Root.
 */
namespace Valdetec.Core.Catalog;

public enum NodeKind
{
    Root,

    Group,

    DomainRoot,

    Directory,

    SynthesizedDirectory,

    File,

    Symlink,

    Backup = Root,

    Domain = DomainRoot,

    DomainGroup = Root,

    Folder = Directory,

    Placeholder = SynthesizedDirectory,

    BundleDirectory = SynthesizedDirectory,

    Database = File,
}

public enum SortKey
{
    Name,
    Size,
    Modified,
    Kind,
    Path,
}
