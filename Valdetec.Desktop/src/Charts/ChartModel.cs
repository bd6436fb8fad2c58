using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Valdetec.Desktop.Charts;

/// <summary>
/// What a chart draws: its title and unit, its form and period, the start date of each category
/// on its axis, its series, and how a value is said in the chart's units.
/// </summary>
public sealed record ChartModel(
	string Title,
	string Unit,
	ChartForm Form,
	ChartPeriod Period,
	IReadOnlyList<DateOnly> Starts,
	IReadOnlyList<ChartSeries> Series,
	Func<double, string> Describe,
	string? ValueNote = null,
	string? TotalName = null)
{
	/// <summary>The number of categories on the axis.</summary>
	public int Count => Starts.Count;

	/// <summary>The band that names the chart's normal range, or null when there is none.</summary>
	public (double Low, double High)? Band { get; init; }

	/// <summary>The band's name.</summary>
	public string BandName { get; init; } = "normal range";

	/// <summary>The band said in the chart's units (<see cref="Describe"/>), one-sided when one edge
	/// is not finite, or null when there is none to say.</summary>
	public string? BandText => Band is { } range
		? (double.IsFinite(range.Low), double.IsFinite(range.High)) switch
		{
			(true, true) => Describe(range.Low) + " – " + Describe(range.High),
			(true, false) => "≥ " + Describe(range.Low),
			(false, true) => "≤ " + Describe(range.High),
			_ => null,
		}
		: null;

	/// <summary>Whether any series has a finite value to draw.</summary>
	public bool HasData { get; } = Series.Any(series => series.Values.Any(double.IsFinite));

	/// <summary>The last day of the period the category at the index starts.</summary>
	public DateOnly EndOf(int index) => Period switch
	{
		ChartPeriod.Day => Starts[index],
		ChartPeriod.Week => Starts[index].AddDays(6),
		ChartPeriod.Month => Starts[index].AddMonths(1).AddDays(-1),
		_ => new DateOnly(Starts[index].Year, 12, 31),
	};

	/// <summary>The period the category at the index is the start of, said in words - a day by its own
	/// date, a week as the span between its first and its last day, a month by its month and year,
	/// a year by its number.</summary>
	public string PeriodName(int index)
	{
		// Period names follow the user's culture; the week's interpolated dates use the current
		// culture too.
		var culture = CultureInfo.CurrentCulture;
		var start = Starts[index];
		return Period switch
		{
			ChartPeriod.Day => start.ToString("D", culture),
			ChartPeriod.Week => $"{start:d} – {EndOf(index):d}",
			ChartPeriod.Month => start.ToString("Y", culture),
			_ => start.ToString("yyyy", culture),
		};
	}

	/// <summary>The total of the period the category at the index is part of - the series'
	/// <see cref="ChartSeries.InTotal"/> values added - or null when none of them has one, as in a
	/// period nothing happened in.</summary>
	public double? TotalAt(int index)
	{
		// Each series counted in the total must have a value at the index, or reading it throws;
		// series outside the total are never read.
		var total = 0.0;
		var any = false;
		foreach (var series in Series)
		{
			// NaN and infinite values are left out, so one period without a value never turns the
			// whole total into NaN.
			if (!series.InTotal || !double.IsFinite(series.Values[index])) continue;
			total += series.Values[index];
			any = true;
		}
		// Null, not 0, when nothing was added: counted values that sum to zero, say 5 and −5,
		// still return 0.
		return any ? total : null;
	}
}

/// <summary>
/// One series of a chart: its name, its colour, its values at the charted categories -
/// <see cref="double.NaN"/> for a period without a value - optionally the lowest and highest per
/// category, and whether its values count toward the chart's total.
/// </summary>
public sealed record ChartSeries(
	string Name,
	int Color,
	IReadOnlyList<double> Values,
	IReadOnlyList<double>? Lowest = null,
	IReadOnlyList<double>? Highest = null,
	bool InTotal = true);
