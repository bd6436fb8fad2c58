namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Where the automatic iCloud look-up stands, in terms the settings
/// card can show.
/// </summary>
public enum ICloudAutoFillState
{
    /// <summary>
    /// Off is the zero default, so the look-up reads as Off until set.
    /// </summary>
    Off,
    Waiting,
    Checking,
    NeedsSignIn,
    Problem
}
