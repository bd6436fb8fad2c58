/*
 * Four public enums classify a messenger's data: how its protected store is held, whether its
 * schema is recognized, how complete its local copy is, and the kinds of nodes in its hierarchy.
 * Members take implicit values from zero in declaration order, so inserting or reordering members
 * changes their numbers.
 */
namespace Valdetec.Core.Messaging;

public enum MessengerProtectedStoreState
{
    Unknown,
    NotRequired,
    Available,
    MissingFromBackup,
    DeviceBound,
    UnsupportedWrapping
}

public enum MessengerSchemaState
{
    Recognized,
    NewAppSchema,
    DatabaseAbsent,
    Protected,
    Damaged
}

public enum MessengerCompleteness
{
    CompleteLocalStore,
    PartialSynchronizedCache,
    PartiallyEvictedMedia,
    CloudOnly,
    ProtectedKeyUnavailable,
    UnknownSchema,
    LocalStoreNotBackedUp,
    NotificationCopiesOnly
}

public enum MessengerNodeKind
{
    Account,
    Inbox,
    Folder,
    Server,
    Channel,
    Group,
    Conversation,
    Topic,
    Thread
}
