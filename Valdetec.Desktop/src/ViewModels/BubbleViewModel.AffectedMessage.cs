/*
 * Adds bindable state for an affected message, app attachments, audio and a show-in-conversation
 * command to the chat bubble view model; ObservableProperty members get generated setters that
 * raise PropertyChanged, while the init-only members are fixed at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdetec.Desktop.ViewModels;

public sealed partial class BubbleViewModel
{
    [ObservableProperty] public partial IReadOnlyList<AttachmentChipViewModel>? AppAttachments { get; set; }

    [ObservableProperty] public partial string? AffectedMessageLine { get; set; }
    [ObservableProperty] public partial string? AffectedMessageText { get; set; }
    [ObservableProperty] public partial string? AffectedMessagePrefix { get; set; }
    [ObservableProperty] public partial string? AffectedParticipantName { get; set; }
    [ObservableProperty] public partial string? AffectedMessageTimestampText { get; set; }
    /// <summary>
    /// These flags are stored apart from the strings above, so whoever fills those strings must set
    /// the flags too.
    /// </summary>
    [ObservableProperty] public partial bool HasAffectedMessage { get; set; }
    [ObservableProperty] public partial bool HasAffectedParticipant { get; set; }

    public AttachmentChipViewModel? Audio { get; init; }
    public bool HasAudio { get; init; }

    public bool IsRecentlyDeleted { get; init; }

    /// <summary>
    /// Setting the command also raises PropertyChanged for CanShowInConversation, so bindings to it
    /// re-evaluate.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanShowInConversation))]
    public partial IRelayCommand? ShowInConversationCommand { get; set; }
}
