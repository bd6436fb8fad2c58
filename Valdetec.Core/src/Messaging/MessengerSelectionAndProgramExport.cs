/*
 * Enums for what can be selected, the formats an export can take, and a conversation's kind.
 */
namespace Valdetec.Core.Messaging;

public enum MessengerSelectionKind
{
    Node,
    Conversation,
    Event,
    App
}

public enum MessengerExportFormat
{
    Text,
    RichHtmlSingleFile,
    RichHtmlPortableFolder,
    Json,
    Csv,
    Pdf,
    OriginalMedia
}

public enum MessengerConversationKind
{
    Unknown,
    Direct,
    Group,
    Channel
}
