using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdetec.Desktop.ViewModels;

public partial class MessagesPageViewModel : ViewModelBase
{
    /// <summary>
    /// Shown until real counts replace it.
    /// </summary>
    [ObservableProperty]
    public partial string CountLine { get; set; } = "loading...";

    /// <summary>
    /// Only this class can change the unavailable state; views only read it.
    /// </summary>
    [ObservableProperty]
    public partial bool IsUnavailable { get; private set; }

    [ObservableProperty]
    public partial string UnavailableText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ReadPathText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ListHeader { get; set; } = "All conversations";

    [ObservableProperty]
    public partial string SearchHeader { get; set; } = "Transcript";

    [ObservableProperty]
    public partial ConversationListItemViewModel? SelectedConversation { get; set; }

    [ObservableProperty]
    public partial string ConversationSubtitle { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string EarliestText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string LatestText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string SearchTerm { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string SearchStatusText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool ExportFollowsDates { get; set; }

    /// <summary>
    /// Null until this class assigns it, so bindings must handle a missing filter.
    /// </summary>
    [ObservableProperty]
    public partial DateFilterViewModel? DateFilter { get; private set; }

    /// <summary>
    /// Also null until assigned from inside this class.
    /// </summary>
    [ObservableProperty]
    public partial RecentlyDeletedViewModel? RecentlyDeleted { get; private set; }
}
