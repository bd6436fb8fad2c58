using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdetec.Desktop.ViewModels;

public sealed partial class BubbleViewModel : ObservableObject
{
    /// <summary>
    /// Init-only members are fixed once the bubble is built, so changing one needs a new instance.
    /// Only the observable members notify bindings later. Each Has/Show/Is flag is set on its own,
    /// not computed from its content, so whoever builds the bubble must keep them matching.
    /// </summary>
    public bool ShowUnsent { get; init; }
    public string UnsentText { get; init; } = "";

    public bool HasApp { get; init; }
    public bool HasAppPreview { get; init; }
    public AttachmentChipViewModel? AppPreview { get; init; }
    [ObservableProperty] public partial IReadOnlyList<AttachmentChipViewModel>? AppAttachments { get; set; }
    public string AppLabel { get; init; } = "";
    public bool ShowAppLabel { get; init; }
    public string AppTitle { get; init; } = "";
    public string AppSubtitle { get; init; } = "";
    public bool HasAppSubtitle { get; init; }

    [ObservableProperty] public partial string? AffectedMessageLine { get; set; }
    [ObservableProperty] public partial string? AffectedMessageText { get; set; }
    [ObservableProperty] public partial string? AffectedMessagePrefix { get; set; }
    [ObservableProperty] public partial string? AffectedParticipantName { get; set; }
    [ObservableProperty] public partial string? AffectedMessageTimestampText { get; set; }
    [ObservableProperty] public partial bool HasAffectedMessage { get; set; }
    [ObservableProperty] public partial bool HasAffectedParticipant { get; set; }

    /// <summary>
    /// Defaults to an empty list, so views can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<AttachmentChipViewModel> Attachments { get; init; } = Array.Empty<AttachmentChipViewModel>();
    public bool HasAttachments { get; init; }
    public AttachmentChipViewModel? Audio { get; init; }
    public bool HasAudio { get; init; }

    public IReadOnlyList<TapbackChipViewModel> Tapbacks { get; init; } = Array.Empty<TapbackChipViewModel>();
    public bool HasTapbacks { get; init; }

    public string EffectText { get; init; } = "";
    public bool HasEffect { get; init; }
    [ObservableProperty] public partial bool IsFromMe { get; set; }

    public string EditHistoryText { get; init; } = "";
    public bool IsEdited { get; init; }
    public string FooterText { get; init; } = "";
    public bool ShowFooter { get; init; }

    public string DeletedText { get; init; } = "";
    public bool IsRecentlyDeleted { get; init; }

    /// <summary>
    /// Setting or clearing the command also raises a change for CanShowInConversation; without it,
    /// bindings on that flag would keep the old value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanShowInConversation))]
    public partial IRelayCommand? ShowInConversationCommand { get; set; }

    public bool CanShowInConversation => ShowInConversationCommand is not null;
}
