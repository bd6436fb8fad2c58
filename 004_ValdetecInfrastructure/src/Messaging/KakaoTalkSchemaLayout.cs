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
