namespace Valdetec.Core.Categories;

/// <summary>导出阶段与条数。</summary>
public sealed record HealthExportProgress(string Stage, long Done, long Total);
