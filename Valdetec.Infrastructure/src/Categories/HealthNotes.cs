/*
 * Reads the named values attached to health samples out of a SQLite store into one sorted,
 * read-only array, then writes one record's values either as XML MetadataEntry elements or as a
 * single "key=value; ..." line. LoadAsync first maps key row ids to names, then reads the value
 * rows that point at those keys and drops rows it cannot type. It then adds a version and
 * identifier pair for each synced sample and sorts everything by record and read order. Both
 * writers use the binary search in First to find a record's first note and walk forward while the
 * record matches, so that sort is what keeps each record's notes together.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text;

namespace Valdetec.Infrastructure.Categories;

// HealthKit attaches an open bag of named values to each sample. The names the operating system
// keeps for itself begin with "_HKPrivate" and are left out of the export, except the heart-rate
// context, which is written as the public HKMetadataKeyHeartRateMotionContext entry.

internal sealed class HealthNotes
{
    /// <summary>
    /// The value_type codes as stored in the database: LoadAsync compares the raw column value
    /// against them, and both writers switch on them.
    /// </summary>
    internal const byte Text = 0;
    internal const byte Number = 1;
    internal const byte Date = 2;
    internal const byte Quantity = 3;
    internal const byte Data = 4;

    /// <summary>
    /// Only AppendEntries skips keys with this prefix; AppendLine still writes them.
    /// </summary>
    private const string PrivatePrefix = "_HKPrivate";
    private const string HeartRateContextKey = "_HKPrivateHeartRateContext";
    private const string MotionContextKey = "HKMetadataKeyHeartRateMotionContext";
    private const string SyncIdentifierKey = "HKMetadataKeySyncIdentifier";
    private const string SyncVersionKey = "HKMetadataKeySyncVersion";

    // Sorted by record, and within a record in the order the notes were read.
    private readonly Note[] _notes;

    private HealthNotes(Note[] notes) => _notes = notes;

    internal int Count => _notes.Length;
    /// <summary>
    /// A shared empty instance, also returned when loading fails; with no notes, First returns 0
    /// and both writers append nothing.
    /// </summary>
    internal static HealthNotes None { get; } = new([]);

    internal static async Task<HealthNotes> LoadAsync(SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Backs Word, so that equal strings read from many rows become one shared instance.
        var words = new Dictionary<string, string>(StringComparer.Ordinal);
        var notes = new List<Note>();
        try
        {
            // Value rows name their key only by row id, so both tables are needed; if either is
            // missing, this pass is skipped but sync ids can still be loaded.
            if (await SimpleCategoryDatabase.TableExistsAsync(connection, "metadata_values"
                    ).ConfigureAwait(false)
                && await SimpleCategoryDatabase.TableExistsAsync(connection, "metadata_keys"
                    ).ConfigureAwait(false))
            {
                // The names of the notes, by the row that holds them.
                var keys = new Dictionary<long, string>();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT ROWID, key FROM metadata_keys WHERE key IS NOT NULL";
                    var reader = await command.ExecuteReaderAsync(cancellationToken
                        ).ConfigureAwait(false);
                    await using (reader.ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            keys[reader.GetInt64(0)] = reader.GetString(1);
                        }
                    }
                }

                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        "SELECT object_id, key_id, value_type, string_value, numerical_value, date_value, "
                        + "length(data_value) FROM metadata_values";
                    var reader = await command.ExecuteReaderAsync(cancellationToken
                        ).ConfigureAwait(false);
                    await using (reader.ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            // Drops rows with no record or key id, and rows whose key id is not in
                            // keys, which includes keys whose name is null.
                            if (reader.IsDBNull(0) || reader.IsDBNull(1)
                                || !keys.TryGetValue(reader.GetInt64(1), out var key))
                            {
                                continue;
                            }

                            // A null value_type is read as 0, the text kind.
                            var kind = reader.IsDBNull(2) ? 0L : reader.GetInt64(2);
                            // Each kind fills the value and text it needs; a data note keeps its
                            // byte count as its value, and a null length becomes 0.
                            var (value, text) = kind switch
                            {
                                0 => (0d, reader.IsDBNull(3) ? null : Word(reader.GetString(3))),
                                1 => (reader.IsDBNull(4) ? double.NaN : reader.GetDouble(4), null),
                                2 => (reader.IsDBNull(5) ? double.NaN : reader.GetDouble(5), null),
                                // The unit of a quantity is held in the text column.
                                3 => (reader.IsDBNull(4) ? double.NaN : reader.GetDouble(4),
                                    reader.IsDBNull(3) ? null : Word(reader.GetString(3))),
                                4 => (reader.IsDBNull(6) ? 0L : reader.GetInt64(6), null),
                                _ => (double.NaN, null),
                            };
                            // Drops kinds outside 0 to 4, and number, date or quantity rows whose
                            // numeric column is null; a stored NaN is dropped the same way.
                            if (kind is < 0 or > 4 || (kind is Number or Date or Quantity
                                && double.IsNaN(value)))
                            {
                                continue;
                            }

                            if (kind == Text && text is null)
                            {
                                continue;
                            }

                            // notes.Count at the time of adding gives each note its read order,
                            // which the sort uses as the tie-break within a record.
                            notes.Add(new Note(reader.GetInt64(0), notes.Count, key, (byte)kind, value, text));
                        }
                    }
                }
            }

            // The outside identifier of each synced sample is kept in a table of its own.
            if (await SimpleCategoryDatabase.TableExistsAsync(connection, "external_sync_ids"
                    ).ConfigureAwait(false))
            {
                using var command = connection.CreateCommand();
                // Rows marked deleted and rows without an identifier are not read.
                command.CommandText = "SELECT object_id, sid, version FROM external_sync_ids "
                    + "WHERE deleted = 0 AND sid IS NOT NULL";
                var reader = await command.ExecuteReaderAsync(cancellationToken
                    ).ConfigureAwait(false);
                await using (reader.ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var record = reader.GetInt64(0);
                        // The version is added before the identifier, so it comes first in output;
                        // a null version is written as 0.
                        notes.Add(new Note(record, notes.Count, SyncVersionKey, Number,
                            reader.IsDBNull(2) ? 0 : reader.GetDouble(2), null));
                        notes.Add(new Note(record, notes.Count, SyncIdentifierKey, Text, 0,
                            reader.GetString(1)));
                    }
                }
            }
        }
        catch (SqliteException)
        {
            // This catch covers both passes, so an error in the sync pass also throws away the
            // notes already read.
            return None;
        }

        var array = notes.ToArray();
        // Array.Sort is not stable, so Order breaks ties: notes read as (7, 0), (5, 1), (7, 2) end
        // up as (5, 1), (7, 0), (7, 2).
        Array.Sort(array, (left, right) => left.Record == right.Record
            ? left.Order.CompareTo(right.Order)
            : left.Record.CompareTo(right.Record));
        return new HealthNotes(array);

        // Repeated texts share one string.
        string Word(string text) => words.TryAdd(text, text) ? text : words[text];
    }

    // The public notes, each as the entry the exporter would have written: the heart rate
    // context is written as the motion context.
    internal void AppendEntries(StringBuilder text, long record, string indent)
    {
        for (var position = First(record);
             position < _notes.Length && _notes[position].Record == record;
             position++)
        {
            var (_, _, key, kind, value, words) = _notes[position];
            string rendered;
            // The context is renamed only when it is numeric; in any other kind it falls through
            // to the private-prefix check below and is skipped.
            if (key == HeartRateContextKey && kind == Number)
            {
                key = MotionContextKey;
                rendered = MotionContext(value);
            }
            else
            {
                if (key.StartsWith(PrivatePrefix, StringComparison.Ordinal) || kind == Data)
                {
                    // The operating system's own notes and binary data are not part of the export.
                    continue;
                }

                switch (kind)
                {
                    case Number:
                        rendered = Plain(value);
                        break;
                    case Date:
                        // The stored number goes through HealthExporter.Moment, and the offset is
                        // a literal "+0000" in the format string, not computed.
                        rendered = HealthExporter.Moment(value).ToString("yyyy-MM-dd HH:mm:ss +0000",
                            CultureInfo.InvariantCulture);
                        break;
                    case Quantity:
                        // The unit is stored scaled to base terms - a percentage of 0.96 is "96 %".
                        rendered = HealthPayloads.General(words == "%" ? value * 100 : value)
                            + " " + words;
                        break;
                    default:
                        // Text notes with null text are already dropped at load, so this fallback
                        // only guards the type.
                        rendered = words ?? string.Empty;
                        break;
                }
            }

            // Both key and value are escaped by HealthExporter.Xml, which returns the builder so
            // the appends can be chained.
            text.Append(indent).Append("<MetadataEntry key=\"");
            HealthExporter.Xml(text, key).Append("\" value=\"");
            HealthExporter.Xml(text, rendered).Append("\"/>\n");
        }
    }

    // The private heart-rate context 3 is written as motion context 1, and 4 or 6 as 2;
    // anything else is 0.
    private static string MotionContext(double context) =>
        context == 3 ? "1" : context is 4 or 6 ? "2" : "0";

    // A whole number is written as a whole number, whatever the form it is stored in.
    private static string Plain(double value) => Math.Abs(value) < 1e15 && Math.Floor(value) == value
        ? value.ToString("0", CultureInfo.InvariantCulture)
        : HealthPayloads.General(value);

    // The position of the first note of the given record, or where it would be.
    private int First(long record)
    {
        var low = 0;
        var high = _notes.Length;
        while (low < high)
        {
            // This is a lower bound that returns the first index whose Record is not less than the
            // one sought. For records [2, 5, 5, 9] and a search for 5, mid goes 2, 1, 0 and the
            // result is 1. A search for 6 returns 3, where record 9 makes the caller's loop stop
            // at once.
            var mid = low + ((high - low) / 2);
            if (_notes[mid].Record < record)
            {
                low = mid + 1;
            }
            else
            {
                high = mid;
            }
        }

        return low;
    }

    /// <summary>
    /// Writes every note of the record, including private keys and data, as key=value pairs joined
    /// by "; ". Numbers use round-trip "R" formatting, and dates are formatted by the caller's
    /// delegate.
    /// </summary>
    internal void AppendLine(StringBuilder text, long record, Func<double, string> date)
    {
        var any = false;
        for (var position = First(record);
             position < _notes.Length && _notes[position].Record == record;
             position++)
        {
            var (_, _, key, kind, value, words) = _notes[position];
            if (any)
            {
                text.Append("; ");
            }

            any = true;
            text.Append(key).Append('=');
            switch (kind)
            {
                case Number:
                    text.Append(value.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case Date:
                    text.Append(date(value));
                    break;
                case Quantity:
                    text.Append(value.ToString("R", CultureInfo.InvariantCulture)).Append(' ')
                        .Append(words);
                    break;
                case Data:
                    // A data note shows only the byte count read at load time.
                    text.Append(CultureInfo.InvariantCulture, $"({value:0} bytes of data)");
                    break;
                default:
                    // Line endings become spaces so one record's notes stay on a single line.
                    text.Append(words?.ReplaceLineEndings(" "));
                    break;
            }
        }
    }

    /// <summary>
    /// Value holds the number, the date, the quantity amount or the byte count; Words holds the
    /// text or the quantity's unit.
    /// </summary>
    private readonly record struct Note(long Record, int Order, string Key, byte Kind,
        double Value, string? Words);
}
