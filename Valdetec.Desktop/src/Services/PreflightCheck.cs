using CommunityToolkit.Mvvm.ComponentModel;
using FluentIcons.Common;

namespace Valdetec.Desktop.Services;

/// <summary>One preflight note: an icon and its text.</summary>
public sealed partial class PreflightCheck : ObservableObject
{
    [ObservableProperty] private Symbol icon;
    /// <summary>
    /// Expected to be set after construction. The null! default only silences the nullable warning.
    /// </summary>
    [ObservableProperty] private string text = null!;
}
