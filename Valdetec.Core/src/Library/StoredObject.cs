using System.IO;
using System.Security.Cryptography;

namespace Valdetec.Core.Library;

/// <summary>
/// Represents a content-addressed object accepted or referenced by a canonical object store.
/// </summary>
/// <param name="Sha256">The lowercase SHA-256 digest of the object content.</param>
/// <param name="Length">The byte length of the object content.</param>
/// <param name="Path">The absolute canonical path selected for the content-addressed object.</param>
/// <param name="AlreadyExisted">True when the canonical object file already existed.</param>
public sealed record StoredObject(
    string Sha256,
    long Length,
    string Path,
    bool AlreadyExisted);
