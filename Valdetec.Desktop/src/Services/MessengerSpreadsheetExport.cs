/*
 * Declares immutable records: two summarize a finished export by output path and counts, and one
 * pairs a messenger adapter with its app experience profile.
 */
using System.IO.Compression;
using System.Security;
using Valdetec.Core.Devices;
using Valdetec.Core.Messaging;

namespace Valdetec.Desktop.Services;

public sealed record MessengerSpreadsheetExportResult(
    string Path,
    int ConversationCount,
    long EventCount,
    int AttachmentCount);

/// <summary>
/// Carries the same path and totals as the plain export summary, plus an app count and a
/// missing-result count.
/// </summary>
public sealed record MessengerSearchResultExportResult(
    string Path,
    int AppCount,
    int ConversationCount,
    long EventCount,
    int AttachmentCount,
    long MissingResultCount);

public sealed record MessengerSearchExportSource(
    IMessengerAdapter Adapter,
    AppExperienceProfile Profile);
