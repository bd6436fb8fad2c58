using System;
using System.Globalization;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Services;

/// <summary>
/// The dates a Conversation export keeps.
/// </summary>
public sealed record ExportDateRange(
    DateTimeOffset? Start,
    DateTimeOffset? End,
    string Label)
{
    /// <summary>
    /// Start is inclusive and End exclusive. A message with no time is never included, even when
    /// both bounds are null.
    /// </summary>
    public bool Includes(DateTimeOffset? time) =>
        time is { } instant
        && (Start is not { } start || instant >= start)
        && (End is not { } end || instant < end);

    /// <summary>False only when this range proves the conversation has nothing to keep.</summary>
    public bool MayInclude(DateTimeOffset? latest) =>
        latest is not { } instant || Start is not { } start || instant >= start;

    /// <summary>The sentence an export makes for itself.</summary>
    public string Sentence => Label.StartsWith("From ", StringComparison.Ordinal)
        ? $"Only messages from {Label[5..]}"
        : Label.StartsWith("Through ", StringComparison.Ordinal)
            ? $"Only messages through {Label[8..]}"
            : $"Only messages from {Label}";

    /// <summary>The export's receipt names the range it kept; an export over every date names
    /// nothing, because there is then nothing to be careful about.</summary>
    public static string SavedNote(ExportDateRange? dates) =>
        dates is null ? string.Empty : $" {dates.Sentence}.";

    /// <summary>Null whenever the export would expose every date: while typing, with nothing
    /// chosen, or over a composer no one trusts.</summary>
    public static ExportDateRange? From(DateFilterViewModel filter)
    {
        ArgumentNullException.ThrowIfNull(filter);

        if (filter.IsAllDates || filter.HasError)
            return null;
        DateTimeOffset? start = filter.QueryFrom;
        DateTimeOffset? end = filter.QueryTo;
        // A filter with neither bound means every date, so it also yields null.
        return start is not null || end is not null
            ? new ExportDateRange(start, end, filter.Summary)
            : null;
    }

    /// <summary>
    /// The round-trip "O" format keeps each bound's offset, so the manifest records the offset each
    /// bound was chosen with.
    /// </summary>
    public object Manifest => new
    {
        Start = Start?.ToString("O", CultureInfo.InvariantCulture),
        End = End?.ToString("O", CultureInfo.InvariantCulture),
        Label,
    };
}

/// <summary>
/// The export range removed every message, so the export is refused rather than written empty.
/// </summary>
public sealed class ExportDateRangeEmptyException : InvalidOperationException
{
    public ExportDateRangeEmptyException()
        : base("Nothing in this conversation is from the chosen dates.")
    {
    }

    public ExportDateRangeEmptyException(string message)
        : base(message)
    {
    }

    public ExportDateRangeEmptyException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
