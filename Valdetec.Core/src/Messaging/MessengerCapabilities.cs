
namespace Valdetec.Core.Messaging;

/// <summary>
/// Declares what the UI may navigate and claim for this application.
/// </summary>
public sealed record MessengerCapabilities(
    IReadOnlySet<MessengerNodeKind> Hierarchy,
    IReadOnlySet<TimelineEventKind> EventFamilies,
    IReadOnlySet<string> SearchFields,
    IReadOnlySet<MessengerExportFormat> ExportFormats,
    MessengerCompleteness Completeness);
