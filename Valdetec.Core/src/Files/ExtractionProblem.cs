namespace Valdetec.Core.Files;

using Valdetec.Core.Errors;

/// <summary>
/// A single non-fatal extraction failure. All domain fields are already sanitized (relative,
/// UTF-8 NFC, no traversal).
/// </summary>
public sealed record ExtractionProblem(string Domain, string RelativePath, BackupErrorCode Code, string Message);
