using Valdetec.Core.Backups;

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

    /// <summary>Each product type's screen; its name is <see cref="DeviceModels"/>'.</summary>
    private static readonly (string ProductType, LogicalViewport Viewport)[] Models =
    [
        ("iPhone8,4", Se1),
        ("iPhone7,2", Classic), ("iPhone8,1", Classic), ("iPhone9,1", Classic), ("iPhone9,3", Classic),
        ("iPhone10,1", Classic), ("iPhone10,4", Classic), ("iPhone12,8", Classic), ("iPhone14,6", Classic),
        ("iPhone7,1", ClassicPlus), ("iPhone8,2", ClassicPlus), ("iPhone9,2", ClassicPlus),
        ("iPhone9,4", ClassicPlus), ("iPhone10,2", ClassicPlus), ("iPhone10,5", ClassicPlus),
        ("iPhone10,3", X), ("iPhone10,6", X), ("iPhone11,2", X), ("iPhone12,3", X),
        ("iPhone13,1", Mini), ("iPhone14,4", Mini),
        ("iPhone11,8", Xr), ("iPhone12,1", Xr),
        ("iPhone11,4", XsMax), ("iPhone11,6", XsMax), ("iPhone12,5", XsMax),
        ("iPhone13,2", Six1), ("iPhone13,3", Six1), ("iPhone14,5", Six1), ("iPhone14,2", Six1), ("iPhone14,7", Six1),
        ("iPhone13,4", Six7), ("iPhone14,3", Six7), ("iPhone14,8", Six7),
        ("iPhone15,2", Island), ("iPhone15,4", Island), ("iPhone16,1", Island), ("iPhone17,3", Island),
        ("iPhone15,3", IslandMax), ("iPhone15,5", IslandMax), ("iPhone16,2", IslandMax), ("iPhone17,4", IslandMax),
        ("iPhone17,1", Pro16),
        ("iPhone17,2", ProMax16),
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
            if (string.Equals(DeviceModels.Lookup(model.ProductType), modelName?.Trim(), StringComparison.OrdinalIgnoreCase))
                return model.Viewport;
        }
        return fallback;
    }
}
