using System.Buffers;
using Valdetec.Infrastructure.Library;

namespace Valdetec.Infrastructure.Messaging;

internal enum QqStoreState
{
    /// <summary>
    /// NoRecognizedStores is the zero value, and so the default QqStoreState.
    /// </summary>
    NoRecognizedStores,
    NoConversationStore,
    LocalAppStatePresent,

    /// <summary>A message table had an unsupported schema.</summary>
    UnknownSchema,

    /// <summary>A header marked by QQ as protected by SQLCipher.</summary>
    ProtectedCandidate,

    /// <summary>No valid SQLite header was present.</summary>
    UnreadableCandidate,
}
