/*
 * Whether a message attachment can be read, or why not.
 */
using Valdetec.Core.Messaging;

namespace Valdetec.Core.Categories;

public enum AttachmentState
{
    Available,
    MissingFromBackup,
    Locked,
    Damaged,
}
