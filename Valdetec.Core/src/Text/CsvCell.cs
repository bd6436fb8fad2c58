using System;
using System.Buffers;

namespace Valdetec.Core.Text;

/// <summary>
/// RFC 4180 escaping of one cell, plus spreadsheet cell neutralisation.
/// Callers that hand rows to a spreadsheet library use <see cref="Neutralise"/>
/// to get the same cell-safety guarantee without the quoting.</summary>
public static class CsvCell
{
	private static readonly SearchValues<char> NumberCharacters =
		SearchValues.Create("0123456789 ()-./+#*".AsSpan());

	private static readonly SearchValues<char> NeedsQuotes =
		SearchValues.Create(",\"\r\n".AsSpan());

	/// <summary>Escapes one cell for a delimited row: applies
	/// <see cref="Neutralise"/> (formula-injection guard), then doubles inner
	/// quotes and quotes the cell if it contains a comma, quote, or newline or
	/// <paramref name="alwaysQuote"/> is set.</summary>
	public static string Encode(string value, bool alwaysQuote = false)
	{
		// Neutralising first puts the apostrophe inside any quotes. Null becomes an empty cell,
		// which is never prefixed.
		string safe = Neutralise(value ?? string.Empty);
		bool quote = alwaysQuote || safe.AsSpan().IndexOfAny(NeedsQuotes) >= 0;
		// Inner quotes are doubled only when the cell is quoted, as RFC 4180 requires.
		return quote ? "\"" + safe.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"" : safe;
	}

	// A cell value that a spreadsheet would interpret as a formula rather than
	// literal text gets a leading apostrophe. Tab, newline, carriage return, =
	// and @ (with their full-width lookalikes U+FF1D/U+FF20) always trigger it.
	// A leading + or - (or their full-width forms) triggers it only when the rest
	// of the cell holds something other than digits, spaces and the usual number
	// punctuation, so plain signed numbers and phone numbers are left alone.
	public static string Neutralise(string cell)
	{
		ArgumentNullException.ThrowIfNull(cell);
		if (cell.Length == 0)
		{
			return cell;
		}

		char first = cell[0];
		bool alwaysFormula = first is '\t' or '\n' or '\r' or '=' or '@' or '＝' or '＠';
		bool startsWithSign = first is '+' or '-' or '＋' or '－';
		// An empty rest gives -1, so a lone "+" or "-" stays as it is. "-12.5" and "+1 (555)
		// 123-4567" pass unchanged, while "-A1" and "+SUM(B2)" get the apostrophe.
		if (alwaysFormula || (startsWithSign && cell.AsSpan(1).IndexOfAnyExcept(NumberCharacters) >= 0))
		{
			return "'" + cell;
		}
		return cell;
	}
}
