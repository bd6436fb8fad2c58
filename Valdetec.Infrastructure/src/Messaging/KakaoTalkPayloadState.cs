using System.Buffers;
using Valdetec.Infrastructure.Library;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>Distinguishes content states without retaining decrypted payloads.</summary>
internal enum KakaoTalkPayloadState
{
    /// <summary>No message value accompanied the row.</summary>
    Empty,

    /// <summary>The value was plaintext.</summary>
    PlainText,

    /// <summary>Encrypted plaintext was present and decoded.</summary>
    EncryptedDecoded,

    /// <summary>Local decryption material was absent or invalid.</summary>
    EncryptedUnavailable,

    /// <summary>The value was not text or Kakao's encrypted-value text encoding.</summary>
    BinaryUnavailable,
}
