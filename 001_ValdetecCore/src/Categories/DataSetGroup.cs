using System.Runtime.CompilerServices;

namespace Valdetec.Core.Categories;

/// <summary>
/// Phone is the zero value, so a default group reads as Phone.
/// </summary>
public enum DataSetGroup
{
    Phone,
    AppleApps,
    OtherApps,
    Files,
    Social,
    MusicVideoAndBooks,
    HealthAndFitness,
    ShoppingAndMoney,
    TravelAndPlaces,
    Learning,
    BrowsingAndSearch,
    ToolsAndProductivity,
}
