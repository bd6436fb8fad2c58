using System.Buffers;
using System.Buffers.Binary;
using Valdetec.Infrastructure.Library;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>Distinguishes the framing-level states this decoder can encounter.</summary>
internal enum MmkvFramingState
{
    /// <summary>The fixed MMKV header is not valid.</summary>
    InvalidHeader,

    /// <summary>At least one MMKV body CRC does not match.</summary>
    InvalidCrc,

    /// <summary>The valid framing contains no protobuf fields.</summary>
    Empty,

    /// <summary>Recognized MMKV framing, body CRC, and protobuf map envelope.</summary>
    PlainMap,

    /// <summary>The size holder is zero or exceeds the archive body.</summary>
    InvalidSizeHolder,

    /// <summary>A map key prefix does not match its declared length.</summary>
    InvalidKeyLength,

    /// <summary>A map value prefix does not match its declared length.</summary>
    InvalidValueLength,

    /// <summary>Bytes follow the valid archive body unexpectedly.</summary>
    TrailingBytes,
}
