namespace Valdetec.Desktop.Charts;

/// <summary>How a chart draws its series: a line through the values, bars, or bars stacked per category.</summary>
public enum ChartForm
{
	Line,
	Bars,
	StackedBars,
}

/// <summary>What one category on a chart's axis spans.</summary>
public enum ChartPeriod
{
	Day,
	Week,
	Month,
	Year,
}
