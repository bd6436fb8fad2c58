using System.Buffers;
using System.Buffers.Binary;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>Distinguishes the bounded protobuf assessments used by the chat readers.</summary>
internal enum ProtobufWireState
{
    /// <summary>An empty blob, not a valid message.</summary>
    Empty,

    /// <summary>A recognized non-empty protobuf message.</summary>
    Valid,

    /// <summary>Bytes that are not a recognized protobuf message.</summary>
    Malformed,

    /// <summary>Valid framing whose nested value exceeds the configured bound.</summary>
    LimitExceeded,
}
