/*
 * Maps integer health data type codes to the browser section they appear in, the name they are
 * shown under, and their place in the chart list. Each table is frozen once, when the type is
 * first used, and never changes after that. GroupOf checks the Groups table first. For codes not
 * in it, the type found through HealthDataTypes decides between Nutrition and Other. Names come
 * from HealthDataTypes, then from RecordKinds, then from a placeholder. Ranks keys charts by the
 * string identifiers from HealthChart.IdOf, along with a few literal identifiers, rather than by
 * code.
 */
using System.Collections.Frozen;
using System.Globalization;

namespace Valdetec.Core.Categories;

/// <summary>Which section of the browser a health data type is shown in, and what it is called.</summary>
public static class HealthChartCatalog
{
    /// <summary>
    /// Each of these four codes is a key in both Groups and RecordKinds, so changing a value here
    /// moves that entry in both tables at once.
    /// </summary>
    public const int BeatSeries = 119;
    public const int HeartRecording = 144;
    public const int HearingTest = 145;
    public const int SleepSchedule = 198;

    /// <summary>
    /// The entries use indexer assignment, so a repeated key would silently keep its last group
    /// instead of throwing. GroupOf only ever returns a value from this table, Nutrition or Other.
    /// The LabResults, HeartTests, ClinicalVitals and Records groups therefore never come from it.
    /// </summary>
    private static readonly FrozenDictionary<int, HealthChartGroup> Groups =
        new Dictionary<int, HealthChartGroup>
        {
            [7] = HealthChartGroup.Activity,
            [8] = HealthChartGroup.Activity,
            [12] = HealthChartGroup.Activity,
            [10] = HealthChartGroup.Activity,
            [9] = HealthChartGroup.Activity,
            [75] = HealthChartGroup.Activity,
            [70] = HealthChartGroup.Activity,
            [76] = HealthChartGroup.Activity,
            [79] = HealthChartGroup.Activity,
            [102] = HealthChartGroup.Activity,
            [186] = HealthChartGroup.Activity,
            [279] = HealthChartGroup.Activity,
            [286] = HealthChartGroup.Activity,
            [298] = HealthChartGroup.Activity,
            [5] = HealthChartGroup.Heart,
            [118] = HealthChartGroup.Heart,
            [137] = HealthChartGroup.Heart,
            [139] = HealthChartGroup.Heart,
            [124] = HealthChartGroup.Heart,
            [248] = HealthChartGroup.Heart,
            [236] = HealthChartGroup.Heart,
            [BeatSeries] = HealthChartGroup.Heart,
            [HeartRecording] = HealthChartGroup.Heart,
            [63] = HealthChartGroup.Sleep,
            [197] = HealthChartGroup.Sleep,
            [SleepSchedule] = HealthChartGroup.Sleep,
            [0] = HealthChartGroup.Body,
            [1] = HealthChartGroup.Body,
            [2] = HealthChartGroup.Body,
            [3] = HealthChartGroup.Body,
            [4] = HealthChartGroup.Body,
            [14] = HealthChartGroup.Vitals,
            [61] = HealthChartGroup.Vitals,
            [256] = HealthChartGroup.Vitals,
            [182] = HealthChartGroup.Mobility,
            [183] = HealthChartGroup.Mobility,
            [187] = HealthChartGroup.Mobility,
            [188] = HealthChartGroup.Mobility,
            [194] = HealthChartGroup.Mobility,
            [195] = HealthChartGroup.Mobility,
            [196] = HealthChartGroup.Mobility,
            [249] = HealthChartGroup.Mobility,
            [172] = HealthChartGroup.Hearing,
            [173] = HealthChartGroup.Hearing,
            [178] = HealthChartGroup.Hearing,
            [272] = HealthChartGroup.Hearing,
            [HearingTest] = HealthChartGroup.Hearing,
            [78] = HealthChartGroup.Nutrition,
            [87] = HealthChartGroup.Nutrition,
        }.ToFrozenDictionary();

    // Names for kinds of samples that are not numeric charts.
    private static readonly FrozenDictionary<int, string> RecordKinds =
        new Dictionary<int, string>
        {
            [76] = "Activity ring summaries",
            [79] = "Workouts",
            [102] = "Workout routes",
            [BeatSeries] = "Beat-to-beat recordings",
            [HeartRecording] = "ECG recordings",
            [HearingTest] = "Hearing tests",
            [SleepSchedule] = "Sleep schedules",
        }.ToFrozenDictionary();

    /// <summary>The order charts are listed in: an identifier's rank is its place in
    /// this sequence.</summary>
    private static readonly FrozenDictionary<string, int> Ranks =
        new[]
        {
            HealthChart.IdOf(7), HealthChart.IdOf(8), HealthChart.IdOf(12), HealthChart.IdOf(10),
            HealthChart.IdOf(9), HealthChart.IdOf(75), HealthChart.IdOf(70), HealthChart.IdOf(186),
            "workouts", HealthChart.IdOf(5), HealthChart.IdOf(118), HealthChart.IdOf(137),
            HealthChart.IdOf(139), HealthChart.IdOf(124), "sleep", "time-in-bed",
            HealthChart.IdOf(3), HealthChart.IdOf(2), HealthChart.IdOf(0), HealthChart.IdOf(187),
            HealthChart.IdOf(188), HealthChart.IdOf(172), HealthChart.IdOf(173),
            HealthChart.IdOf(87), HealthChart.IdOf(78),
        }.Select((id, index) => (id, index)).ToFrozenDictionary(pair => pair.id, pair => pair.index, StringComparer.Ordinal);

    /// <summary><see cref="int.MaxValue"/> for an identifier that is not in the list.</summary>
    public static int RankOf(string id) =>
        Ranks.TryGetValue(id, out var rank) ? rank : int.MaxValue;

    /// <summary>The section heading a group is shown under.</summary>
    public static string Title(HealthChartGroup group) => group switch
    {
        HealthChartGroup.Activity => "Activity",
        HealthChartGroup.Heart => "Heart",
        HealthChartGroup.Sleep => "Sleep",
        HealthChartGroup.Body => "Body measurements",
        HealthChartGroup.Vitals => "Vitals",
        HealthChartGroup.Mobility => "Mobility",
        HealthChartGroup.Hearing => "Hearing",
        HealthChartGroup.Nutrition => "Nutrition",
        HealthChartGroup.LabResults => "Lab results",
        HealthChartGroup.HeartTests => "Heart tests",
        HealthChartGroup.ClinicalVitals => "Clinical vitals",
        HealthChartGroup.Records => "Records from health providers",
        _ => "Other records",
    };

    /// <summary>
    /// A table entry wins even over the dietary check. When the table has no entry, the ?? binds
    /// tighter than the conditional, so a null result from Find counts as false. The identifier
    /// test is ordinal and case-sensitive. For example, 7 gives Activity. A code that is missing
    /// from the table but whose found type's identifier starts with the dietary prefix gives
    /// Nutrition. A code with no table entry and no found type gives Other.
    /// </summary>
    public static HealthChartGroup GroupOf(int code) =>
        Groups.TryGetValue(code, out var group) ? group :
            HealthDataTypes.Find(code)?.Identifier.StartsWith("HKQuantityTypeIdentifierDietary", StringComparison.Ordinal) ?? false
                ? HealthChartGroup.Nutrition
                : HealthChartGroup.Other;

    /// <summary>
    /// This checks the same two sources NameOf uses before it falls back to its "Type N (not named
    /// yet)" placeholder. HealthDataTypes takes precedence in NameOf, so a code that appears in
    /// both sources, such as one listed in RecordKinds, is shown under the HealthDataTypes name.
    /// The placeholder formats the code with the invariant culture, so 300 always reads "Type 300
    /// (not named yet)".
    /// </summary>
    public static bool IsNamed(int code) => HealthDataTypes.Find(code) is not null || RecordKinds.ContainsKey(code);

    /// <summary>The type's own name, or <c>Type N (not named yet)</c> for one this
    /// table has not been taught.</summary>
    public static string NameOf(int code) =>
        HealthDataTypes.Find(code)?.Name
        ?? RecordKinds.GetValueOrDefault(code)
        ?? $"Type {code.ToString(CultureInfo.InvariantCulture)} (not named yet)";

    /// <summary>The names of the sleep stages.</summary>
    public static IReadOnlyList<string> SleepStages { get; } =
        ["Deep", "Core", "REM", "Asleep", "Awake"];
}
