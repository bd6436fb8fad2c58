namespace Valdetec.Core.Categories;

/// <summary>导出设置。</summary>
public sealed record HealthExportOptions(bool Metric, TimeZoneInfo? TimeZone = null, int PartRecords = 40000);
