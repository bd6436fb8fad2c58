/*
 * Broad kinds of file content, with Other as the last member.
 */
using System.Runtime.CompilerServices;

namespace Valdetec.Core.Catalog;

public enum FileKind
{
    Photos,
    Videos,
    Audio,
    Databases,
    Documents,
    Settings,
    Archives,
    Other,
}
