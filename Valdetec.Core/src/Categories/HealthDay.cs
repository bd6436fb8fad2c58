namespace Valdetec.Core.Categories;

/// <summary>活动、睡眠和静息心率合并的同一天，未知值为 null。</summary>
public sealed record HealthDay(
    DateOnly Date,
    double? Steps,
    double? DistanceMeters,
    double? FlightsClimbed,
    double? ActiveEnergyKilocalories,
    double? RestingEnergyKilocalories,
    double? ExerciseMinutes,
    double? StandHours,
    double? SleepHours,
    double? RestingHeartRate);
