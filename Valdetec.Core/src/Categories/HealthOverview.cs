namespace Valdetec.Core.Categories;

/// <summary>导出记录、按天指标、锻炼和临床记录的总览。</summary>
public sealed record HealthOverview(
    IReadOnlyList<HealthTypeSummary> Types,
    IReadOnlyList<HealthDay> Days,
    long Workouts,
    long ClinicalRecords,
    bool SourcePriorityKnown);
