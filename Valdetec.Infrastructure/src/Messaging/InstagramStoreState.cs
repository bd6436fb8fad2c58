using System.Buffers;
using Valdetec.Infrastructure.Library;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>Distinguishes the states encountered while reading Instagram's app-state conversation rows.</summary>
internal enum InstagramStoreState
{
    /// <summary>Neither known conversation database was present in the backup.</summary>
    NoConversationStore,

    /// <summary>The local app-state mirror was readable.</summary>
    LocalAppStatePresent,

    /// <summary>A database existed, but not with a recognized conversation schema.</summary>
    UnknownSchema,

    /// <summary>A database existed, but its encryption state or envelope could not be read.</summary>
    UnreadableCandidate,
}
