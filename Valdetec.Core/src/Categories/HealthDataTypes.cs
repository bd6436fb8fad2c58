/*
 * Builds a fixed catalogue of health data types, each with a numeric code, an identifier, a
 * display name, a value kind, an aggregation and a metric and US unit. The static class assembles
 * the list once in Build, freezes it into a code-keyed dictionary, and serves lookups through Find
 * and an ordered list through All. Most entries come from the Measure, Total and State helpers,
 * which add the identifier prefix and pick an aggregation. Dietary types are generated from a name
 * table, with codes taken from each name's position. A summary record pairs a type with its sample
 * count and its first and last timestamps.
 */
namespace Valdetec.Core.Categories;

using System.Collections.Frozen;
using System.Text;

public sealed record HealthDataType(
    int Code,
    string Identifier,
    string Name,
    HealthValueKind Kind,
    HealthAggregation Aggregation,
    HealthUnit Metric,
    HealthUnit Us,
    IReadOnlyDictionary<long, string>? CategoryValues = null)
{
    /// <summary>
    /// Measure and Total set Us to Metric when no US unit is given, so for most types both
    /// arguments return the same unit.
    /// </summary>
    public HealthUnit UnitFor(bool metric) => metric ? Metric : Us;

    /// <summary>
    /// Falls back to the number's invariant-culture text when the type has no map or the map lacks
    /// the value, so SleepAnalysis with value 9 yields "9".
    /// </summary>
    public string CategoryValue(long value) =>
        CategoryValues is not null && CategoryValues.TryGetValue(value, out var text)
            ? text
            : value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

public static class HealthDataTypes
{
    // HealthKit data type codes; Kind/Aggregation describe how each is stored and
    // combined.
    public const int HeartRate = 5;
    /// <summary>
    /// These named codes are used in Build; the other entries there use bare literals, so a code
    /// can appear in either form.
    /// </summary>
    public const int StepCount = 7;
    public const int DistanceWalkingRunning = 8;
    public const int BasalEnergyBurned = 9;
    public const int ActiveEnergyBurned = 10;
    public const int FlightsClimbed = 12;
    public const int SleepAnalysis = 63;
    public const int AppleStandHour = 70;
    public const int AppleExerciseTime = 75;
    public const int ActivitySummary = 76;
    public const int Workout = 79;
    public const int WorkoutRoute = 102;
    public const int RestingHeartRate = 118;

    // Dietary chloride has no confirmed unit or aggregation; it is therefore not
    // included in the available-type catalogue.
    private const string Quantity = "HKQuantityTypeIdentifier";
    /// <summary>
    /// Prefix for category types; State uses it in place of the quantity prefix.
    /// </summary>
    private const string Category = "HKCategoryTypeIdentifier";
    /// <summary>
    /// This marker still sits in Nutrients and is skipped in Build, so it keeps its slot: Chloride
    /// would take code 55 and Potassium still gets 56.
    /// </summary>
    private const string UnconfirmedNutrient = "Chloride";
    private static readonly HealthUnit Count = new("count", 1, 0);
    private static readonly HealthUnit Percent = new("%", 1, 0);
    /// <summary>
    /// Same label as PerMinute but a factor of 60 instead of 1, so using the wrong one of the pair
    /// changes the unit while the label stays the same.
    /// </summary>
    private static readonly HealthUnit PerMinuteFromPerSecond = new("count/min", 60, 0);
    private static readonly HealthUnit PerMinute = new("count/min", 1, 0);
    private static readonly HealthUnit Minutes = new("min", 1, 0);
    /// <summary>
    /// The factor is 1/3600 rather than 1; the sleep goal entry uses this unit for both systems.
    /// </summary>
    private static readonly HealthUnit Hours = new("hr", 1 / 3600.0, 0);
    private static readonly HealthUnit Grams = new("g", 1, 0);
    private static readonly HealthUnit Milligrams = new("mg", 1_000, 0);
    private static readonly HealthUnit Micrograms = new("mcg", 1_000_000, 0);
    private static readonly HealthUnit Decibels = new("dBASPL", 1, 0);
    private static readonly HealthUnit Meters = new("m", 1, 0);
    private static readonly HealthUnit Kilograms = new("kg", 1, 0);
    private static readonly HealthUnit Pounds = new("lb", 1 / 0.45359237, 0);
    private static readonly HealthUnit Kilocalories = new("kcal", 1, 0);
    private static readonly HealthUnit Calories = new("Cal", 1, 0);
    private static readonly HealthUnit Centimeters = new("cm", 100, 0);
    /// <summary>
    /// Position sets the code as 20 + index, e.g. FatTotal 20, EnergyConsumed 29, Potassium 56, so
    /// inserting or reordering names renumbers every later nutrient.
    /// </summary>
    private static readonly string[] Nutrients =
    {
        "FatTotal", "FatPolyunsaturated", "FatMonounsaturated", "FatSaturated", "Cholesterol",
        "Sodium", "Carbohydrates", "Fiber", "Sugar", "EnergyConsumed", "Protein", "VitaminA",
        "VitaminB6", "VitaminB12", "VitaminC", "VitaminD", "VitaminE", "VitaminK", "Calcium",
        "Iron", "Thiamin", "Riboflavin", "Niacin", "Folate", "Biotin", "PantothenicAcid",
        "Phosphorus", "Iodine", "Magnesium", "Zinc", "Selenium", "Copper", "Manganese",
        "Chromium", "Molybdenum", UnconfirmedNutrient, "Potassium"
    };

    /// <summary>
    /// Nutrients listed here get grams; names in neither set fall back to milligrams, except
    /// EnergyConsumed.
    /// </summary>
    private static readonly FrozenSet<string> NutrientsInGrams = new[]
    {
        "FatTotal", "FatPolyunsaturated", "FatMonounsaturated", "FatSaturated", "Carbohydrates",
        "Fiber", "Sugar", "Protein"
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Uses ordinal comparison, so membership is case-sensitive and must match the spelling in
    /// Nutrients exactly.
    /// </summary>
    private static readonly FrozenSet<string> NutrientsInMicrograms = new[]
    {
        "VitaminA", "VitaminB12", "VitaminD", "VitaminK", "Folate", "Biotin", "Iodine",
        "Selenium", "Chromium", "Molybdenum"
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Static fields initialize in textual order, so this line must stay below the unit and
    /// nutrient fields Build reads. ToFrozenDictionary throws on a duplicate key, so two entries
    /// sharing a code make the type fail to initialize.
    /// </summary>
    private static readonly FrozenDictionary<int, HealthDataType> ByCode =
        Build().ToFrozenDictionary(type => type.Code);

    /// <summary>
    /// Sorted by code once at initialization, because the frozen dictionary's enumeration order is
    /// not defined by code.
    /// </summary>
    public static IReadOnlyList<HealthDataType> All { get; } = [.. ByCode.Values.OrderBy(type => type.Code)];

    /// <summary>
    /// Returns null for any code not built, such as 55, the skipped chloride slot.
    /// </summary>
    public static HealthDataType? Find(int code) => ByCode.GetValueOrDefault(code);

    private static List<HealthDataType> Build()
    {
        // The sleep goal entry is constructed directly, so its identifier carries no quantity
        // prefix and is stored exactly as written, with Average aggregation and the Hours unit for
        // both systems.
        var types = new List<HealthDataType>
        {
            Measure(0, "BodyMassIndex", "Body mass index", Count),
            Measure(1, "BodyFatPercentage", "Body fat percentage", Percent),
            Measure(2, "Height", "Height", Centimeters, new("ft", 3.280839895013123, 0)),
            Measure(3, "BodyMass", "Weight", Kilograms, Pounds),
            Measure(4, "LeanBodyMass", "Lean body mass", Kilograms, Pounds),
            Measure(HeartRate, "HeartRate", "Heart rate", PerMinuteFromPerSecond),
            Total(StepCount, "StepCount", "Steps", Count),
            Total(DistanceWalkingRunning, "DistanceWalkingRunning", "Walking + running distance",
                new("km", 0.001, 0), new("mi", 0.000621371192237334, 0)),
            Total(BasalEnergyBurned, "BasalEnergyBurned", "Resting energy", Kilocalories, Calories),
            Total(ActiveEnergyBurned, "ActiveEnergyBurned", "Active energy", Kilocalories, Calories),
            Total(FlightsClimbed, "FlightsClimbed", "Flights climbed", Count),
            Measure(14, "OxygenSaturation", "Blood oxygen", Percent),
            Measure(61, "RespiratoryRate", "Respiratory rate", PerMinuteFromPerSecond),
            Total(AppleExerciseTime, "AppleExerciseTime", "Exercise minutes", Minutes),
            Total(78, "DietaryCaffeine", "Caffeine", Milligrams),
            Total(87, "DietaryWater", "Water", new("mL", 1, 0)),
            Measure(RestingHeartRate, "RestingHeartRate", "Resting heart rate", PerMinute),
            Measure(124, "VO2Max", "Cardio fitness (VO2 max)", new("mL/min·kg", 1, 0)),
            Measure(137, "WalkingHeartRateAverage", "Walking heart rate average", PerMinute),
            Measure(139, "HeartRateVariabilitySDNN", "Heart rate variability", new("ms", 1, 0)),
            Measure(172, "EnvironmentalAudioExposure", "Environmental sound levels", Decibels),
            Measure(173, "HeadphoneAudioExposure", "Headphone audio levels", Decibels),
            Measure(182, "WalkingDoubleSupportPercentage", "Double support time", Percent),
            Measure(183, "SixMinuteWalkTestDistance", "Six-minute walk distance", Meters),
            Total(186, "AppleStandTime", "Stand minutes", Minutes),
            Measure(187, "WalkingSpeed", "Walking speed", new("km/hr", 3.6, 0), new("mi/hr", 2.2369362920544025, 0)),
            Measure(188, "WalkingStepLength", "Walking step length", Centimeters, new("in", 39.37007874015748, 0)),
            Measure(194, "WalkingAsymmetryPercentage", "Walking asymmetry", Percent),
            Measure(195, "StairAscentSpeed", "Stair speed: up", new("m/s", 1, 0), new("ft/s", 3.280839895013123, 0)),
            Measure(196, "StairDescentSpeed", "Stair speed: down", new("m/s", 1, 0), new("ft/s", 3.280839895013123, 0)),
            new(197, "HKDataTypeSleepDurationGoal", "Sleep goal",
                HealthValueKind.Quantity, HealthAggregation.Average, Hours, Hours),
            Measure(248, "AtrialFibrillationBurden", "AFib history", Percent),
            Measure(249, "AppleWalkingSteadiness", "Walking steadiness", Percent),
            Measure(256, "AppleSleepingWristTemperature", "Sleeping wrist temperature",
                new("degC", 1, 0), new("degF", 1.8, 32)),
            Measure(272, "EnvironmentalSoundReduction", "Environmental sound reduction", Decibels),
            Total(279, "TimeInDaylight", "Time in daylight", Minutes),
            Measure(286, "PhysicalEffort", "Physical effort", new("kcal/hr·kg", 1, 0)),
            Measure(298, "EstimatedWorkoutEffortScore", "Estimated workout effort", new("appleEffortScore", 1, 0)),
            State(SleepAnalysis, "SleepAnalysis", "Sleep", new()
            {
                [0] = "HKCategoryValueSleepAnalysisInBed",
                [1] = "HKCategoryValueSleepAnalysisAsleepUnspecified",
                [2] = "HKCategoryValueSleepAnalysisAwake",
                [3] = "HKCategoryValueSleepAnalysisAsleepCore",
                [4] = "HKCategoryValueSleepAnalysisAsleepDeep",
                [5] = "HKCategoryValueSleepAnalysisAsleepREM"
            }),
            State(AppleStandHour, "AppleStandHour", "Stand hours", new()
            {
                [0] = "HKCategoryValueAppleStandHourStood",
                [1] = "HKCategoryValueAppleStandHourIdle"
            }),
            State(178, "AudioExposureEvent", "Loud environment notifications", new()
            {
                [1] = "HKCategoryValueEnvironmentalAudioExposureEventMomentaryLimit"
            }),
            State(236, "LowCardioFitnessEvent", "Low cardio fitness notifications", new()
            {
                [1] = "HKCategoryValueLowCardioFitnessEventLowFitness"
            }),
            State(237, "HandwashingEvent", "Handwashing", new()
            {
                [0] = "HKCategoryValueNotApplicable"
            })
        };

        // Uses an index loop because the index, not the name, determines each nutrient's code.
        for (var index = 0; index < Nutrients.Length; index++)
        {
            var nutrient = Nutrients[index];
            // Skipping here, rather than removing the name from the table, keeps the codes of
            // later nutrients unchanged.
            if (nutrient == UnconfirmedNutrient) continue;
            // EnergyConsumed is checked first because it is in neither set and would otherwise
            // fall through to milligrams.
            var unit = nutrient == "EnergyConsumed" ? Kilocalories :
                       NutrientsInGrams.Contains(nutrient) ? Grams :
                       NutrientsInMicrograms.Contains(nutrient) ? Micrograms : Milligrams;
            // Only EnergyConsumed gets a different US unit (Calories); every other nutrient uses
            // the same unit for both systems. Sodium at index 5 becomes code 25,
            // "HKQuantityTypeIdentifierDietarySodium", "Dietary sodium".
            types.Add(Total(20 + index, "Dietary" + nutrient, "Dietary " + Spaced(nutrient),
                unit, nutrient == "EnergyConsumed" ? Calories : unit));
        }
        return types;
    }

    /// <summary>
    /// Quantity types that are averaged when combined; the Us argument defaults to the metric unit.
    /// </summary>
    private static HealthDataType Measure(int code, string name, string title, HealthUnit metric, HealthUnit? us = null) =>
        new(code, Quantity + name, title, HealthValueKind.Quantity, HealthAggregation.Average, metric, us ?? metric);

    /// <summary>
    /// Like Measure but with Sum aggregation, for amounts that add up, such as steps or nutrients.
    /// </summary>
    private static HealthDataType Total(int code, string name, string title, HealthUnit metric, HealthUnit? us = null) =>
        new(code, Quantity + name, title, HealthValueKind.Quantity, HealthAggregation.Sum, metric, us ?? metric);

    /// <summary>
    /// Category types always use the Count unit with Sum aggregation, and keep a frozen copy of the
    /// given map for CategoryValue.
    /// </summary>
    private static HealthDataType State(int code, string name, string title, Dictionary<long, string> values) =>
        new(code, Category + name, title, HealthValueKind.Category, HealthAggregation.Sum, Count, Count,
            values.ToFrozenDictionary());

    // Readable, stable labels for nutrient distributions.
    private static string Spaced(string name)
    {
        // Four extra characters is only an initial capacity; the builder grows if more spaces are
        // needed.
        var text = new StringBuilder(name.Length + 4);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            // A space goes only before an uppercase letter that follows a lowercase one, so
            // "PantothenicAcid" becomes "pantothenic acid", while digits and runs of capitals add
            // no space.
            var boundary = i > 0 && char.IsUpper(c) && char.IsLower(name[i - 1]);
            if (boundary) text.Append(' ');
            // "Vitamin B12": keep the initial acronym capital, lowercase the rest.
            var keep = boundary && name.StartsWith("Vitamin", StringComparison.Ordinal) && i == 7;
            // Every other character, including the first, is lowercased, so "FatTotal" becomes
            // "fat total" and its label is "Dietary fat total".
            text.Append(keep ? c : char.ToLowerInvariant(c));
        }
        return text.ToString();
    }
}

// Summary of the samples recorded for one data type.
public sealed record HealthTypeSummary(
    int Code, HealthDataType Type, long Samples, DateTimeOffset? First, DateTimeOffset? Last);
