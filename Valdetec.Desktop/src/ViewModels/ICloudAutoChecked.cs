/*
 * Declares a sealed record with no members, so any two instances compare equal.
 */
namespace Valdetec.Desktop.ViewModels;

public sealed record ICloudAutoChecked;
