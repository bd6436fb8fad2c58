namespace Valdetec.Core;

/// <summary>Identifies the assembly and carries the version of the index
/// schema.</summary>
public static class Marker
{
    /// <summary>
    /// The version of the index schema; a layout change needs a new number.
    /// </summary>
    public const int IndexSchemaVersion = 2;
}
