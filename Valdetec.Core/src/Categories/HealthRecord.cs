namespace Valdetec.Core.Categories;

/// <summary>
/// A clinical record as the export carries it: what kind of thing it is, when,
/// and the facts it states.
/// </summary>
/// <param name="Kind">The kind of record.</param>
/// <param name="ResourceType">The FHIR resource type the record was received as.</param>
/// <param name="Id">An identifier in the export.</param>
/// <param name="Name">What the resource is about.</param>
/// <param name="Day">The day it happened, when the resource has one.</param>
/// <param name="Moment">A finer time, when the resource has one.</param>
/// <param name="Value">The result or status as the resource states it.</param>
/// <param name="Number">The result as a number, when it is one.</param>
/// <param name="Unit">The unit the number is in.</param>
/// <param name="NormalRange">The range a result is judged by, as stated.</param>
/// <param name="NormalLow">The bottom of the stated range, when one is stated.</param>
/// <param name="NormalHigh">The top of the stated range, when one is stated.</param>
/// <param name="Flag">A judgement the file itself makes, such as low or high.</param>
/// <param name="Status">The state the record is in.</param>
/// <param name="Detail">Anything else the resource carries that is worth showing,
/// labelled; may be empty.</param>
public sealed record HealthRecord(
    HealthRecordKind Kind,
    string ResourceType,
    string Id,
    string Name,
    DateOnly? Day,
    DateTimeOffset? Moment,
    string Value,
    double? Number,
    string Unit,
    string NormalRange,
    double? NormalLow,
    double? NormalHigh,
    string Flag,
    string Status,
    string Detail)
{
    /// <summary>The codes the record carries; empty when there are none.</summary>
    public IReadOnlyList<string> Codes { get; init; } = [];

    /// <summary>The panel or heading a result belongs to, when the resource names one.</summary>
    public string Panel { get; init; } = string.Empty;

    /// <summary>The position of a result, when known; absent otherwise.</summary>
    public int? Place { get; init; }

    /// <summary>The department that performed, when the resource names one.</summary>
    public string Department { get; init; } = string.Empty;

    /// <summary>Facts a record carries that its single result line cannot, in the
    /// order they appear. Empty where there are none.</summary>
    public IReadOnlyList<string> Results { get; init; } = [];

    /// <summary>
    /// Gives the singular label for one record's kind. Any value without a case falls to "Other"
    /// without throwing, including an integer cast to HealthRecordKind that names no member. A kind
    /// newly added to the enum therefore shows as "Other" until it gets a case here. These labels
    /// are separate from the section headings in HealthChartCatalog.Title, which switch on
    /// HealthChartGroup.
    /// </summary>
    public static string KindName(HealthRecordKind kind) => kind switch
    {
        HealthRecordKind.LabResult => "Lab result",
        HealthRecordKind.VitalSign => "Vital sign",
        HealthRecordKind.Medication => "Medication",
        HealthRecordKind.Condition => "Condition",
        HealthRecordKind.Allergy => "Allergy",
        HealthRecordKind.Immunization => "Immunization",
        HealthRecordKind.Procedure => "Procedure",
        HealthRecordKind.Report => "Report",
        HealthRecordKind.Note => "Clinical note",
        HealthRecordKind.Insurance => "Insurance",
        HealthRecordKind.Observation => "Observation",
        _ => "Other",
    };
}
