using System.Buffers;
using System.Buffers.Binary;
using Valdetec.Infrastructure.Library;
using Valdetec.Infrastructure.Recovery;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>Distinguishes explicit and recovery Snapchat conversation stores.</summary>
internal enum SnapchatStoreState
{
    /// <summary>No Snapchat database was present in the backup.</summary>
    NoConversationStore,

    /// <summary>A readable Snapchat database did not match any supported schema.</summary>
    UnknownSchema,

    /// <summary>No explicit free-text store existed, but unallocated rows contained candidate text.</summary>
    UnreadableCandidate,
}
