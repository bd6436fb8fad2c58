
namespace Valdetec.Core.Categories;

// The page groups in the order they appear on the home page.
public static class DataSetGroups
{
    // Where a group sits on the home page; a group missing from the order goes last.
    public static int Position(DataSetGroup group)
    {
        // Linear scan over twelve groups. Phone gives 0 and Files gives 11. Any group not listed
        // gives 12, so it sorts after Files.
        for (var i = 0; i < Order.Count; i++)
        {
            if (Order[i] == group)
            {
                return i;
            }
        }

        return Order.Count;
    }

    // A group that holds other makers' apps: anything but the phone's own groups and files.
    public static bool IsOtherMakersApps(DataSetGroup group) => group is not (DataSetGroup.Phone or DataSetGroup.AppleApps or DataSetGroup.Files);

    public static IReadOnlyList<DataSetGroup> Order
    {
        get;
    } = [DataSetGroup.Phone, DataSetGroup.AppleApps, DataSetGroup.Social, DataSetGroup.MusicVideoAndBooks, DataSetGroup.HealthAndFitness, DataSetGroup.ShoppingAndMoney, DataSetGroup.TravelAndPlaces, DataSetGroup.Learning, DataSetGroup.BrowsingAndSearch, DataSetGroup.ToolsAndProductivity, DataSetGroup.OtherApps, DataSetGroup.Files];
}

public sealed record DataSetInfo(string Id, string Title, string Noun, DataSetGroup Group, string Description, string? BundleId = null, string? SelectionLabel = null, string? LinkLabel = null);
