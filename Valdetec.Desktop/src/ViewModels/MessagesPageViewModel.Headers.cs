/*
 * Holds the messages page header and status texts as generated observable properties, each
 * starting with placeholder or empty text so bindings see a string before any data is loaded.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdetec.Desktop.ViewModels;

public sealed partial class MessagesPageViewModel
{
    [ObservableProperty]
    public partial string CountLine { get; set; } = "loading...";

    [ObservableProperty]
    public partial string UnavailableText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ReadPathText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ListHeader { get; set; } = "All conversations";

    [ObservableProperty]
    public partial string SearchHeader { get; set; } = "Transcript";

    /// <summary>
    /// The only nullable property here; it stays null until a row is assigned.
    /// </summary>
    [ObservableProperty]
    public partial ConversationRowViewModel? SelectedConversation { get; set; }

    [ObservableProperty]
    public partial string ConversationSubtitle { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string EarliestText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string LatestText { get; set; } = string.Empty;
}
