namespace Valdetec.Infrastructure.Workers.Records;

/// <summary>What a table cell holds, so a column sorts by its value and not by its text.</summary>
public enum CellKind
{
    Text,
    Date,
    Duration,
    Number,
}
