namespace Valdetec.Desktop.Charts;

/// <summary>One line of a chart's own readout — a value, its colour, and an optional label ahead
/// of it. Charts that carry more than one series (sleep stages) need a label the chart itself
/// does not have; charts with one series leave it null and the view supplies it.
///
/// View-model-free by design: this lives in the chart vocabulary, not the app, so a chart control
/// has no import of anything above it.</summary>
public sealed record ChartReadoutLine(string Value, string? Label = null, int? Color = null);
