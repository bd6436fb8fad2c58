/*
 * Defines immutable records for recovered items and call-log entries, and turns a call's ISO
 * country code into a readable region label using RegionInfo. CallRecord exposes that label as a
 * computed property that is recomputed on each read.
 */
using System.Globalization;
namespace Valdetec.Core.Categories;

public sealed record RecoveredItem(
    RecoveredKind Kind,
    DateTimeOffset? When,
    string Who,
    string Text,
    string Detail,
    bool IsComplete,
    RecoveredFrom From);

public sealed record CallRecord(
    DateTimeOffset? When,
    string Address,
    CallDirection Direction,
    string Kind,
    double DurationSeconds,
    long   Id                   = 0,
    string? Name                = null,
    string? IsoCountryCode      = null,
    string? Location            = null,
    string? ServiceIdentifier   = null,
    int?    CallType            = null,
    int?    DisconnectedCause   = null,
    bool?   IsRead              = null,
    bool    HasMessage          = false,
    bool    WasEmergencyCall    = false,
    int?    VerificationStatus  = null,
    string? BlockedByExtensionName = null,
    string? UniqueIdentifier    = null,
    string? ConversationIdentifier = null)
{
    public string? CountryOrRegion => CallCountryRegion.DisplayName(IsoCountryCode);
}

public static class CallCountryRegion
{
    public static string? DisplayName(string? isoCountryCode)
    {
        // Trims and upper-cases the code, so " us " becomes "US"; a null code becomes empty and
        // falls through to "Unknown".
        string code = isoCountryCode?.Trim().ToUpperInvariant() ?? string.Empty;
        if (code.Length != 2)
            return "Unknown";

        try
        {
            // RegionInfo throws ArgumentException for a two-letter code it does not recognize; the
            // catch below keeps the code visible in the label.
            RegionInfo region = new(code);
            return $"{region.DisplayName} ({code})";
        }
        catch (ArgumentException)
        {
            return $"Unknown ({code})";
        }
    }
}
