using System.Buffers;
using Valdetec.Infrastructure.Library;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>The narrow Omnistore facts needed to recognize a self-thread protobuf value.</summary>
internal enum FacebookObjectKind
{
    /// <summary>
    /// Null is the zero value, so a default FacebookObjectKind reads as Null rather than as an
    /// unset kind.
    /// </summary>
    Null,
    Boolean,
    Integer,
    Float,
    Text,
    Data,
    Array,
    Map,
    Extension,
}

/// <summary>Distinguishes the ways Facebook's current Meta Store stand-in can be encountered.</summary>
internal enum FacebookMessengerStoreState
{
    /// <summary>The primary application database was not present.</summary>
    NoPrimaryStore,

    /// <summary>Only the legacy/Lightspeed compact store metadata was present.</summary>
    LegacyCompactStoreMetadataOnly,

    /// <summary>No primary store was present, but the legacy/Lightspeed compact store was present.</summary>
    LegacyCompactStorePresent,

    /// <summary>Local application state exists, but no recognized conversation store.</summary>
    ReadableNoConversationStore,

    /// <summary>A local conversation-shaped relation was recognized but not reconstructed.</summary>
    ReadableLocalConversationState,

    /// <summary>A relational database was readable, and did not match any recognized message-store contract.</summary>
    ReadableUnknownSchema,

    /// <summary>The container had a valid SQLite envelope, but the schema could not be read.</summary>
    UnreadableSqliteEnvelope,

    /// <summary>The database had no valid SQLite envelope; its bytes may still be protected.</summary>
    UnreadableOpaqueEnvelope,

    /// <summary>Legacy 224 raw-value message rows were present.</summary>
    LegacyMessageStorePresent,

    /// <summary>Lightspeed 269 JSON message rows were present.</summary>
    ReadableLightspeedMessages,
}

/// <summary>The precise thread fact used to resolve the local mailbox owner.</summary>
internal enum FacebookViewerSource
{
    /// <summary>
    /// Unknown is the zero value, so a default FacebookViewerSource reads as unresolved rather than
    /// as either thread fact.
    /// </summary>
    Unknown,
    OmnistoreCollection,
    ThreadParticipation,
}
