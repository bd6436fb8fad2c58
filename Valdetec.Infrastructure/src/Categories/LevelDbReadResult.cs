/*
 * Carries the records read, plus counts of missing and damaged files.
 */
namespace Valdetec.Infrastructure.Categories;

internal sealed record LevelDbReadResult(
    IReadOnlyList<LevelDbRecord> Records,
    int MissingFiles,
    int DamagedFiles
);
