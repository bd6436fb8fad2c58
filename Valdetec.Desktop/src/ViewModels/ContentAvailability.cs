/*
 * Availability of content, from Checking through Damaged, DeviceBound and Unknown.
 */
namespace Valdetec.Desktop.ViewModels;

public enum ContentAvailability
{
    Checking,
    NotApplicable,
    Available,
    Empty,
    Missing,
    Damaged,
    DeviceBound,
    Unknown,
}
