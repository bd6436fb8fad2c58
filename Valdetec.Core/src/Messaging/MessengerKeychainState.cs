/*
 * Names the states a messenger's keychain entries can be in, from missing or device-bound to ready
 * or unrecognized.
 */
using Valdetec.Core.Secrets;
using Valdetec.Core.TypedStream;

namespace Valdetec.Core.Messaging;

public enum MessengerKeychainState
{
    MissingFromBackup,
    DeviceBound,
    NoMatchingEntries,
    Ready,
    UnknownFormat
}
