using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// A page in the session's content area — one of the destinations in the
/// navigation rail.
/// </summary>
public abstract partial class SessionPageViewModel : ViewModelBase
{
    /// <summary>
    /// Whether this page is the one currently shown.
    /// </summary>
    [ObservableProperty]
    public partial bool IsActive { get; set; }
}
