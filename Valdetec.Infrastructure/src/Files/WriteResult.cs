using System.Security.Cryptography;
using Valdetec.Core.Catalog;
using Valdetec.Core.Errors;
using Valdetec.Core.Files;
using Valdetec.Core.Manifest;

namespace Valdetec.Infrastructure.Files;

/// <summary>The result of writing one file out: its outcome, final path, bytes written and verification.</summary>
public sealed record WriteResult(WriteOutcome Outcome, string FinalPath, long BytesWritten, WriteVerification Verification, long ExistingLength = -1);
