using System;
using System.Text.Json.Serialization;
using Valdetec.Core.Categories;

namespace Valdetec.Core.Sessions;

/// <summary>
/// Done above Total reports a Fraction of 1, so 150 of 100 gives 1.0. A Total of 0 or below is
/// treated as unknown.
/// </summary>
public sealed record BackupReadStep(
	string Description,
	long Done,
	long Total,
	bool IsBytes)
{
	// Fraction of Done over Total, clamped to [0, 1]; null when Total is unknown.
	[JsonIgnore]
	public double? Fraction => Total <= 0L
		? null
		: Math.Clamp((double)Done / Total, 0.0, 1.0);

	// Null means backup-wide work, which applies to every category. A category
	// step is named so that other categories can ignore it.
	public CategoryId? Category { get; init; }

	public bool IsFor(CategoryId category)
	{
		CategoryId? stepCategory = Category;
		return stepCategory is null || stepCategory == category;
	}
}
