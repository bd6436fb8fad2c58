/*
 * Declares a generic delegate that hands a secret's bytes to a caller-supplied reader.
 */
using System.Data.Common;

namespace Valdetec.Core.Messaging;

public delegate TResult MessengerSecretReader<TResult>(ReadOnlySpan<byte> secret);
