using System;
using Valdetec.Core.Text;
using Valdetec.Desktop.Demo;

namespace Valdetec.Desktop.Services;

/// <summary>
/// One zone decides every timestamp and every date label in an export, so the file can
/// never mix clocks.
/// </summary>
public static class ExportTimeZone
{
    /// <summary>The zone's display name, or its id when it has none.</summary>
    public static string Name(TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);

        // A display name that is only whitespace counts as missing.
        return string.IsNullOrWhiteSpace(zone.DisplayName) ? zone.Id : zone.DisplayName;
    }

    public static string Sentence(TimeZoneInfo zone) => $"All times are in {Name(zone)}.";

    public static string Footer(TimeZoneInfo zone) => DemoExport.MarkFooter($"Times in {Name(zone)}");
}
