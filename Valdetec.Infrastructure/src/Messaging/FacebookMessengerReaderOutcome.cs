/*
 * Carries a Messenger read result: optional adapter, schema, protected-store and completeness
 * states, schema fingerprint, and limitation text.
 */
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

internal sealed record FacebookMessengerReaderOutcome(
    IMessengerAdapter? Adapter,
    MessengerSchemaState SchemaState,
    MessengerProtectedStoreState ProtectedState,
    MessengerCompleteness Completeness,
    string? SchemaFingerprint,
    string Limitation);
