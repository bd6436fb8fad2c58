using System.Buffers;
using Valdetec.Infrastructure.Library;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>Selects the relation layout supported for one schema generation.</summary>
public enum KakaoTalkSchemaLayout
{
    /// <summary>The Kakao 26 relation with physical raw room identifiers.</summary>
    Modern,

    /// <summary>The older relation whose "chat_id" is the nullable conversation reference.</summary>
    Classic,
}

/// <summary>
/// A recognised KakaoTalk schema pair: the registration id and fingerprint, the two observed
/// database hashes, the tables and records the profile does not claim, and the relation layout.
/// </summary>
public sealed record KakaoTalkSchemaProfile(
    string Id,
    string SchemaFingerprint,
    string TalkSchemaSha256,
    string MessageSchemaSha256,
    long UnknownTableCount,
    long UnknownRecordCount,
    KakaoTalkSchemaLayout Layout);
