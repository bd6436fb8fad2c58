namespace Valdetec.Desktop.Services;

/// <summary>
/// The screen of each iPhone model in points, so a drawn phone has the backed-up phone's shape:
/// its size, and the room its status bar (notch or Dynamic Island) and home indicator take.
/// </summary>
public static class DeviceLogicalViewports
{
    private static readonly LogicalViewport Se1 = new(320, 568, 20, 0);
    private static readonly LogicalViewport Classic = new(375, 667, 20, 0);
    private static readonly LogicalViewport ClassicPlus = new(414, 736, 20, 0);
    private static readonly LogicalViewport X = new(375, 812, 44, 34);
    private static readonly LogicalViewport Mini = new(375, 812, 50, 34);
    private static readonly LogicalViewport Xr = new(414, 896, 48, 34);
    private static readonly LogicalViewport XsMax = new(414, 896, 44, 34);
    private static readonly LogicalViewport Six1 = new(390, 844, 47, 34);
    private static readonly LogicalViewport Six7 = new(428, 926, 47, 34);
    private static readonly LogicalViewport Island = new(393, 852, 59, 34);
    private static readonly LogicalViewport IslandMax = new(430, 932, 59, 34);
    private static readonly LogicalViewport Pro16 = new(402, 874, 62, 34);
    private static readonly LogicalViewport ProMax16 = new(440, 956, 62, 34);

    private static readonly (string ProductType, string Name, LogicalViewport Viewport)[] Models =
    [
        ("iPhone8,4", "iPhone SE", Se1),
        ("iPhone7,2", "iPhone 6", Classic), ("iPhone8,1", "iPhone 6s", Classic),
        ("iPhone9,1", "iPhone 7", Classic), ("iPhone9,3", "iPhone 7", Classic),
        ("iPhone10,1", "iPhone 8", Classic), ("iPhone10,4", "iPhone 8", Classic),
        ("iPhone12,8", "iPhone SE (2nd generation)", Classic), ("iPhone14,6", "iPhone SE (3rd generation)", Classic),
        ("iPhone7,1", "iPhone 6 Plus", ClassicPlus), ("iPhone8,2", "iPhone 6s Plus", ClassicPlus),
        ("iPhone9,2", "iPhone 7 Plus", ClassicPlus), ("iPhone9,4", "iPhone 7 Plus", ClassicPlus),
        ("iPhone10,2", "iPhone 8 Plus", ClassicPlus), ("iPhone10,5", "iPhone 8 Plus", ClassicPlus),
        ("iPhone10,3", "iPhone X", X), ("iPhone10,6", "iPhone X", X),
        ("iPhone11,2", "iPhone XS", X), ("iPhone12,3", "iPhone 11 Pro", X),
        ("iPhone13,1", "iPhone 12 mini", Mini), ("iPhone14,4", "iPhone 13 mini", Mini),
        ("iPhone11,8", "iPhone XR", Xr), ("iPhone12,1", "iPhone 11", Xr),
        ("iPhone11,4", "iPhone XS Max", XsMax), ("iPhone11,6", "iPhone XS Max", XsMax), ("iPhone12,5", "iPhone 11 Pro Max", XsMax),
        ("iPhone13,2", "iPhone 12", Six1), ("iPhone13,3", "iPhone 12 Pro", Six1),
        ("iPhone14,5", "iPhone 13", Six1), ("iPhone14,2", "iPhone 13 Pro", Six1), ("iPhone14,7", "iPhone 14", Six1),
        ("iPhone13,4", "iPhone 12 Pro Max", Six7), ("iPhone14,3", "iPhone 13 Pro Max", Six7), ("iPhone14,8", "iPhone 14 Plus", Six7),
        ("iPhone15,2", "iPhone 14 Pro", Island), ("iPhone15,4", "iPhone 15", Island),
        ("iPhone16,1", "iPhone 15 Pro", Island), ("iPhone17,3", "iPhone 16", Island),
        ("iPhone15,3", "iPhone 14 Pro Max", IslandMax), ("iPhone15,5", "iPhone 15 Plus", IslandMax),
        ("iPhone16,2", "iPhone 15 Pro Max", IslandMax), ("iPhone17,4", "iPhone 16 Plus", IslandMax),
        ("iPhone17,1", "iPhone 16 Pro", Pro16), ("iPhone17,2", "iPhone 16 Pro Max", ProMax16),
    ];

    /// <summary>
    /// The screen of the phone with this product type, else of the model with this name, else
    /// <paramref name="fallback"/>.
    /// </summary>
    public static LogicalViewport Select(string? productType, LogicalViewport fallback, string? modelName = null)
    {
        foreach (var model in Models)
        {
            if (string.Equals(model.ProductType, productType, StringComparison.OrdinalIgnoreCase))
                return model.Viewport;
        }
        foreach (var model in Models)
        {
            if (string.Equals(model.Name, modelName?.Trim(), StringComparison.OrdinalIgnoreCase))
                return model.Viewport;
        }
        return fallback;
    }
}
