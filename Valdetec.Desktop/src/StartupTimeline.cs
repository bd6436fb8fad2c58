using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Valdetec.Desktop;

/// <summary>
/// Milestones of one start, measured from Main. Describe gives them for the log; with
/// VALDETEC_STARTUP_PROBE set to a file, the window writes them there once it has painted and
/// the program closes, so a start can be timed from outside.
/// </summary>
internal static class StartupTimeline
{
    public const string ProbeVariable = "VALDETEC_STARTUP_PROBE";

    private static readonly Stopwatch Clock = new();
    private static readonly List<(string Name, TimeSpan At)> Marks = [];

    /// <summary>Where the probe is written, or null for an ordinary start.</summary>
    public static string? ProbePath { get; } =
        string.IsNullOrEmpty(Environment.GetEnvironmentVariable(ProbeVariable))
            ? null
            : Path.GetFullPath(Environment.GetEnvironmentVariable(ProbeVariable)!);

    public static void MarkMain()
    {
        Clock.Restart();
        Mark("main");
    }

    public static void Mark(string name)
    {
        lock (Marks)
        {
            Marks.Add((name, Clock.Elapsed));
        }
    }

    /// <summary>For example "main 0 ms, platform 180 ms, styles 240 ms".</summary>
    public static string Describe()
    {
        lock (Marks)
        {
            return string.Join(", ", Marks.Select(mark =>
                string.Create(CultureInfo.InvariantCulture, $"{mark.Name} {mark.At.TotalMilliseconds:0} ms")));
        }
    }

    /// <summary>Writes one line a milestone, name and milliseconds, to <see cref="ProbePath"/>.</summary>
    public static void WriteProbe()
    {
        if (ProbePath is null)
        {
            return;
        }
        var text = new StringBuilder();
        lock (Marks)
        {
            foreach (var (name, at) in Marks)
            {
                text.Append(CultureInfo.InvariantCulture, $"{name}\t{at.TotalMilliseconds:0}\n");
            }
        }
        File.WriteAllText(ProbePath, text.ToString());
    }
}
