using System.Buffers;
using System.Buffers.Binary;
using Valdetec.Infrastructure.Library;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>Distinguishes the content-decoding outcomes that matter to letters output.</summary>
internal enum WeChatPayloadState
{
    /// <summary>A non-zero unencrypted UTF-8 version value.</summary>
    PlainText,

    /// <summary>A uniform-magic ZSTD payload decoded with an empty dictionary.</summary>
    DecodedZstandard,

    /// <summary>
    /// This is set apart from DecodedZstandard, which the summary limits to payloads decoded with
    /// an empty dictionary.
    /// </summary>
    DictionaryRequired,

    /// <summary>A binary-version value that is not a magic-framed ZSTD payload.</summary>
    UnsupportedBinary,

    /// <summary>An unrecognized or empty WCDB value version.</summary>
    Invalid,

    /// <summary>A valid payload whose decompressed text exceeds the forensic safety bound.</summary>
    TooLarge,
}
