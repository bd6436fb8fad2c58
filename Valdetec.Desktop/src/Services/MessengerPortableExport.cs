/*
 * Declares immutable result records for messenger exports, each carrying an output path with
 * event, attachment and missing-media counts.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Encodings.Web;
using Microsoft.Data.Sqlite;

namespace Valdetec.Desktop.Services;

public sealed record MessengerPortableExportResult(string Path, long EventCount, int AttachmentCount, int MissingMediaCount);

public sealed record MessengerZipExportResult(string Path, long EventCount, int AttachmentCount, int MissingMediaCount);

/// <summary>
/// The batch result adds a conversation count to the same totals.
/// </summary>
public sealed record MessengerBatchExportResult(
    string Path,
    int ConversationCount,
    long EventCount,
    int AttachmentCount,
    int MissingMediaCount);

public sealed record MessengerSingleFileHtmlExportResult(string Path, long EventCount, int AttachmentCount, int MissingMediaCount);
