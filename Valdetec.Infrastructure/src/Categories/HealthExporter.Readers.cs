using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

internal sealed partial class HealthExporter
{
    /// <summary>The reader of one CSV or XML row and the text it is written into.</summary>
    private struct CsvRowCapture
    {
        public SqliteDataReader reader;
        public StringBuilder Output;
    }

    /// <summary>The workout whose statistics are being looked up.</summary>
    private struct WorkoutCapture
    {
        public Workout workout;
    }

    /// <summary>The reader of one health record row.</summary>
    private struct RecordReaderCapture
    {
        public SqliteDataReader reader;
    }

    /// <summary>The reader of one clinical attachment row.</summary>
    private struct AttachmentReaderScope
    {
        public SqliteDataReader reader;
    }

    /// <summary>
    /// One row of sleep_schedule_samples: the weekday flags from Monday at column 2, and the hour and
    /// minute pairs of bedtime and waking.
    /// </summary>
    private sealed class ScheduleRowReader
    {
        public SqliteDataReader reader = null!;

        /// <summary>Whether the schedule applies on the weekday at <paramref name="index"/>, Monday first.</summary>
        public bool IsDayEnabled(string day, int index) => !reader.IsDBNull(2 + index) && reader.GetInt64(2 + index) != 0;

        /// <summary>"22:30" from an hour and a minute column; empty when either is missing or out of range.</summary>
        public string FormatTime(int hourOrdinal, int minuteOrdinal)
        {
            if (reader.IsDBNull(hourOrdinal) || reader.IsDBNull(minuteOrdinal))
            {
                return string.Empty;
            }

            var hour = reader.GetInt64(hourOrdinal);
            var minute = reader.GetInt64(minuteOrdinal);
            return hour is >= 0 and < 24 && minute is >= 0 and < 60
                ? string.Create(CultureInfo.InvariantCulture, $"{hour:00}:{minute:00}")
                : string.Empty;
        }
    }
}
