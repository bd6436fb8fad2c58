/*
 * Groups that data sets are shown under, each a single value carrying many alias names. Aliases
 * equal their target, so Enum.Parse accepts any of them and returns the shared value, while
 * ToString on that value may give any of its names. Store and compare values rather than names.
 */
using System.Runtime.CompilerServices;

namespace Valdetec.Core.Categories;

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
    People = Phone,
    Messaging = AppleApps,
    Plaintext = AppleApps,
    Text = AppleApps,
    Extracted = Files,
    SocialMedia = Social,
    MediaLibrary = MusicVideoAndBooks,
    MusicAndVideo = MusicVideoAndBooks,
    MediaAndReading = MusicVideoAndBooks,
    Activity = MusicVideoAndBooks,
    Health = HealthAndFitness,
    HealthFitness = HealthAndFitness,
    HealthAndBody = HealthAndFitness,
    Shopping = ShoppingAndMoney,
    Travel = TravelAndPlaces,
    TravelPlaces = TravelAndPlaces,
    PlacesAndSocial = TravelAndPlaces,
    Browsing = BrowsingAndSearch,
    WebAndBrowsing = BrowsingAndSearch,
    Searches = BrowsingAndSearch,
    Information = BrowsingAndSearch,
    Tools = ToolsAndProductivity,
    Productivity = ToolsAndProductivity,
    PeopleMoneyAndTime = ToolsAndProductivity,
}
