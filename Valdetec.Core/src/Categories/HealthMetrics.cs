/*
 * Immutable records that hold a summary of a health data export and the charts built from it, with
 * each chart carrying its days, numeric series and optional normal range.
 */
namespace Valdetec.Core.Categories;

using System.Globalization;

/// <summary>
/// Summary of a health data export: what it holds and how much of it.
/// </summary>
public sealed record HealthExportResult(
    string Folder, long Samples, int Types, IReadOnlyList<int> UnconfirmedTypeCodes,
    int Workouts, int Routes, int ClinicalRecords, int ImportParts, int Days)
{
    /// <summary>
    /// These init-only counts sit outside the positional parameters, so a creator sets them in an
    /// object initializer; any left unset stay zero or false.
    /// </summary>
    public int HeartRecordings { get; init; }
    public int BeatSeries { get; init; }
    public int HearingTests { get; init; }
    public long Notes { get; init; }
    public bool HasProfile { get; init; }

    public bool HasMedicalId { get; init; }
    public int ClinicalAttachments { get; init; }
    public int UnreadAttachments { get; init; }
    public int SignedRecords { get; init; }
    public int SleepSchedules { get; init; }
}

/// <summary>One numeric series of a chart, with optional lowest, highest and reading counts.</summary>
public sealed record HealthChartSeries(
    string Name, IReadOnlyList<double> Values,
    IReadOnlyList<double>? Lowest = null, IReadOnlyList<double>? Highest = null,
    IReadOnlyList<long>? Readings = null);

public sealed record HealthChart(
    string Id, string Name, HealthChartGroup Group, HealthChartKind Kind, HealthDataType Type,
    string Unit, IReadOnlyList<DateOnly> Days, IReadOnlyList<HealthChartSeries> Series)
{
    /// <summary>
    /// Fixed chart identifiers that, unlike those from IdOf, carry no numeric code.
    /// </summary>
    public const string SleepId = "sleep";
    public const string TimeInBedId = "time-in-bed";
    public const string WorkoutsId = "workouts";

    /// <summary>
    /// Invariant culture keeps the digits independent of the current locale, so code 42 always
    /// gives "type-42".
    /// </summary>
    public static string IdOf(int code) => $"type-{code.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Null unless a creator sets a range; when set, the pair holds the low and high bounds.
    /// </summary>
    public (double Low, double High)? Normal { get; init; }
    public bool NormalVaries { get; init; }
    public string? Part { get; init; }

    public int? Place { get; init; }
}
