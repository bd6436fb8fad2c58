/*
 * Maps each health chart group to a single shared look: a solid fill colour, white foreground and
 * icon. Looks are built once into static fields, so every caller gets the same brush instances.
 * Unmapped groups fall back to Other.
 */
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Valdetec.Core.Categories;
using FluentIcons.Common;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Colour lives once per group, not once per widget: the dashboard card and the chart
/// detail view wear the same brush from the same source.
/// </summary>
public sealed record HealthLook(CategoryTint Tint, Symbol Icon)
{
    /// <summary>
    /// Both members read from the tint, so the brush and raw colour always agree.
    /// </summary>
    public IBrush Brush => Tint.Fill;
    public Color Color => Tint.Key;
}

public static class HealthLooks
{
    /// <summary>
    /// Any group value not listed, including new enum members, gets the Other look.
    /// </summary>
    public static HealthLook For(HealthChartGroup group) => group switch
    {
        HealthChartGroup.Activity => Activity,
        HealthChartGroup.Heart => Heart,
        HealthChartGroup.Sleep => Sleep,
        HealthChartGroup.Body => Body,
        HealthChartGroup.Vitals => Vitals,
        HealthChartGroup.Mobility => Mobility,
        HealthChartGroup.Hearing => Hearing,
        HealthChartGroup.Nutrition => Nutrition,
        HealthChartGroup.LabResults => LabResults,
        HealthChartGroup.HeartTests => HeartTests,
        HealthChartGroup.ClinicalVitals => ClinicalVitals,
        HealthChartGroup.Records => Records,
        _ => Other,
    };

    /// <summary>
    /// A card's identity carries its category's own solid tint with a white glyph.
    /// </summary>
    private static HealthLook Look(string color, Symbol icon)
    {
        // Color.Parse throws on a malformed string, and that failure would surface when the type
        // is first initialised.
        Color key = Color.Parse(color);
        return new HealthLook(
            new CategoryTint(
                new ImmutableSolidColorBrush(key),
                new ImmutableSolidColorBrush(Colors.White),
                key),
            icon);
    }

    private static readonly HealthLook Activity = Look("#E8590C", Symbol.Apps);
    private static readonly HealthLook Heart = Look("#E5484D", Symbol.Heart);
    private static readonly HealthLook Sleep = Look("#5E5CE6", Symbol.WeatherMoon);
    private static readonly HealthLook Body = Look("#9A4FD8", Symbol.PersonCircle);
    private static readonly HealthLook Vitals = Look("#E63E6D", Symbol.Pulse);
    private static readonly HealthLook Mobility = Look("#D97706", Symbol.PersonWalking);
    private static readonly HealthLook Hearing = Look("#1E8FD6", Symbol.Headphones);
    private static readonly HealthLook Nutrition = Look("#1F9D55", Symbol.Food);
    private static readonly HealthLook LabResults = Look("#1677E5", Symbol.Beaker);
    /// <summary>
    /// Shares Heart's colour but has its own icon, so the two stay distinguishable.
    /// </summary>
    private static readonly HealthLook HeartTests = Look("#E5484D", Symbol.Stethoscope);
    private static readonly HealthLook ClinicalVitals = Look("#E63E6D", Symbol.Stethoscope);
    private static readonly HealthLook Records = Look("#5F6F86", Symbol.Clipboard);
    private static readonly HealthLook Other = Look("#6E747B", Symbol.GridDots);

    /// <summary>
    /// Static initialisers run in declaration order; this list must stay below the fields, or it
    /// would capture nulls.
    /// </summary>
    public static IReadOnlyList<HealthLook> All { get; } =
    [
        Activity, Heart, Sleep, Body, Vitals, Mobility, Hearing, Nutrition,
        LabResults, HeartTests, ClinicalVitals, Records, Other,
    ];
}
