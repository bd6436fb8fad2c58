namespace Valdetec.Infrastructure.Sqlite;

/// <summary>Supplies a local copy of a database whose path cannot be opened directly.</summary>
public delegate Task<string> LocalCopyProvider(string sourcePath, SqliteUriRejection reason, CancellationToken cancellationToken);

/// <summary>Why a path could not be opened as a SQLite URI.</summary>
public enum SqliteUriRejection
{
    /// <summary>
    /// None is the zero value, so a default rejection means the path was not rejected.
    /// </summary>
    None,
    NotFullyQualified,
    UncPath,
    TooLong,
    UnsupportedCharacters,
}
