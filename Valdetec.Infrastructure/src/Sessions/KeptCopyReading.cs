namespace Valdetec.Infrastructure.Sessions;

/// <summary>How a kept copy of a protected database is read.</summary>
internal enum KeptCopyReading
{
    /// <summary>
    /// Restore is the zero value and so the default reading.
    /// </summary>
    Restore,
    InPlaceCheckedFirst,
    InPlace,
}
