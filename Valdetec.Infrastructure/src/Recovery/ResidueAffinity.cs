namespace Valdetec.Infrastructure.Recovery;

/// <summary>The column affinity a recovered residue value is read with.</summary>
public enum ResidueAffinity
{
    /// <summary>
    /// Blob is the zero value and the default affinity.
    /// </summary>
    Blob,
    Text,
    Numeric,
    WholeNumber,
    Real,
}

/// <summary>Where in the database file a recovered residue was found.</summary>
public enum ResidueOrigin
{
    FreePage,
    FreedRow,
    UnusedSpace,
}
