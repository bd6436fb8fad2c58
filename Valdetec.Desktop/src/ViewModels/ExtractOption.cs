/*
 * Pairs a value with the label that its text form returns.
 */
namespace Valdetec.Desktop.ViewModels;

public sealed record ExtractOption<T>(T Value, string Label)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print both Value and Label.
    /// </summary>
    public override string ToString() => Label;
}
