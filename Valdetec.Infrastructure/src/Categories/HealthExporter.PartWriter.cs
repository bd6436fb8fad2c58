/*
 * Writes exported health rows into numbered zip archives. Each archive holds one export.xml entry
 * that begins with the owner's header and ends with a closing HealthData tag. Callers pass each
 * formatted row, with its start and end time, to PartWriter.Write. Write opens a part when none is
 * open and moves to the next part once the row limit is reached. Dispose closes whichever part is
 * open. Small helpers read nullable columns or statistic sums, and records carry workout, summary,
 * beat and hearing data.
 */
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;
internal sealed partial class HealthExporter
{
    /// <summary>
    /// A null column writes nothing, so the element is left out rather than written empty.
    /// </summary>
    private static void AppendNumericElement(string name, int ordinal, ref HealthExporter.CsvRowCapture capture)
    {
        if (!capture.reader.IsDBNull(ordinal))
        {
            capture.Output.Append('<').Append(name).Append('>').Append(HealthExporter.Number(capture.reader.GetDouble(ordinal))).Append("</").Append(name).Append('>');
        }
    }
    /// <summary>
    /// Returns the Sum of the first statistic whose Type equals code, or null when none matches;
    /// the cast to double? keeps a real zero sum apart from no match.
    /// </summary>
    private static double? FindStatisticValue(int code, ref HealthExporter.WorkoutCapture capture)
    {
        return capture.workout.Statistics.Where(statistic => statistic.Type == code).Select(statistic => (double?)statistic.Sum).FirstOrDefault();
    }
    /// <summary>
    /// A null column reads as 0.0, so callers cannot tell null from a stored zero.
    /// </summary>
    private static double ReadDoubleOrZero(int ordinal, ref HealthExporter.RecordReaderCapture capture) => !capture.reader.IsDBNull(ordinal) ? capture.reader.GetDouble(ordinal) : 0.0;
    private sealed class PartWriter : IDisposable
    {
        private HealthExporter owner;
        private string folder;
        private string label;
        private int limit;
        private FileStream _file;
        private ZipArchive _archive;
        private StreamWriter _writer;
        private long _count;
        /// <summary>
        /// Largest end time written to the current part; NegativeInfinity means nothing has been
        /// written to it yet.
        /// </summary>
        private double _latestEnd;
        public PartWriter(HealthExporter owner, string folder, string label, int limit)
        {
            this.owner = owner;
            this.folder = folder;
            this.label = label;
            this.limit = limit;
            this._latestEnd = double.NegativeInfinity;
        }
        internal int Parts { get; private set; }
        internal void Write(StringBuilder line, double start, double end)
        {
            // A part closes only when it is full and the new row starts at or after every end
            // already written, so overlapping rows stay together; with limit 2 and ends 5 and 9, a
            // row starting at 7 stays in this part, while one starting at 9 opens the next.
            if (this._writer != null && this._count >= this.limit && start >= this._latestEnd)
            {
                this.Dispose();
            }
            if (this._writer == null)
            {
                this.Parts++;
                // Parts is incremented first, so the first file is named with 001.
                string fileName = string.Create(CultureInfo.InvariantCulture, $"{this.label} {this.Parts:000}.zip");
                // CreateNew throws if a part file with this name already exists instead of
                // overwriting it.
                this._file = new FileStream(Path.Combine(this.folder, fileName), FileMode.CreateNew, FileAccess.Write, FileShare.None);
                this._archive = new ZipArchive(this._file, ZipArchiveMode.Create);
                this._writer = new StreamWriter(this._archive.CreateEntry("export.xml", CompressionLevel.Fastest).Open(), HealthExporter.Utf8NoMark, 65536);
                this.owner.WriteHead(this._writer);
                this._count = 0L;
                this._latestEnd = double.NegativeInfinity;
            }
            this._writer.Write(line);
            ++this._count;
            this._latestEnd = Math.Max(this._latestEnd, end);
        }
        public void Dispose()
        {
            // Calling this again, or before any row is written, does nothing because no part is
            // open.
            if (this._writer == null)
            {
                return;
            }
            this._writer.Write("</HealthData>\n");
            // The writer is disposed before the archive so the entry is flushed and closed before
            // the archive finishes and the file closes.
            this._writer.Dispose();
            this._archive?.Dispose();
            this._file?.Dispose();
            this._writer = null;
            this._archive = null;
            this._file = null;
        }
    }
    private sealed record Workout(long Id, double Start, double End, long Provenance, double? Created, int Kind, double DurationSeconds, double? DistanceKilometers, List<(int Type, double Sum, double? Minimum, double? Maximum)> Statistics, List<(double Offset, int Type, double DurationSeconds)> Events)
    {
        internal long? RouteSeries { get; set; }
        internal long? RouteProvenance { get; set; }
        internal long? RouteRecord { get; set; }
        internal double? RouteCreated { get; set; }
        internal string RouteFile { get; set; }
    }
    private sealed record Summary(double Day, double Energy, double EnergyGoal, double MoveMinutes, double MoveGoal, double Exercise, double ExerciseGoal, double Stand, double StandGoal);
    private sealed record BeatSeries(double Start, List<HeartBeat> Beats);
    private sealed partial record HearingTest(long Id, double Start, double End, long Provenance, double? Created, List<HearingPoint> Points);
}
