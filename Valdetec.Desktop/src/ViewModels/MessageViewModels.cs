using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Categories;
using Valdetec.Core.Messaging;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>One row of the Messages pane: a matched message with its conversation, snippet, and sent time.</summary>
public sealed class MessageHitRowViewModel
{
    private readonly HandleResolver? names;

    /// <summary>Creates a row for <paramref name="hit"/>, resolving the conversation name through <paramref name="names"/> when one is given.</summary>
    public MessageHitRowViewModel(MessageHit hit, HandleResolver? names = null)
    {
        this.names = names;
        Hit = hit;
    }

    /// <summary>The wrapped match.</summary>
    public MessageHit Hit { get; }

    /// <summary>The conversation the message belongs to.</summary>
    public string ConversationName => names?.Resolve(Hit.ConversationName) ?? Hit.ConversationName;

    /// <summary>The message text shown in the list.</summary>
    public string Snippet => Hit.Message.Text ?? string.Empty;

    /// <summary>The send time, formatted in the viewer's culture in local time.</summary>
    public string DateText => Hit.Message.Time is { } time ? time.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
}

/// <summary>One chat attachment inside a message bubble.</summary>
public sealed partial class MessengerAttachmentViewModel : ViewModelBase, IDisposable
{
    private readonly MessengerPhoneViewModel owner;
    private readonly bool allowCameraRollPreview;
    private Bitmap? _preview;
    private System.Threading.CancellationTokenSource? _load;
    private int _generation;
    private bool _settled;
    private bool _disposed;
    private MessengerMediaState? _state;

    public MessengerAttachmentViewModel(MessageAttachmentContent item, MessengerPhoneViewModel owner, bool allowCameraRollPreview = false)
    {
        this.owner = owner;
        this.allowCameraRollPreview = allowCameraRollPreview;
        Item = item;
        DisplayName = MessengerEventPresentation.AttachmentLabel(item);
        statusText = InitialStatus(item);
    }

    public MessageAttachmentContent Item { get; }

    public string FileName => string.IsNullOrWhiteSpace(Item.FileName) ? "Attachment" : Item.FileName;

    /// <summary>The label shown for the attachment.</summary>
    public string DisplayName { get; }

    public bool IsImage => MessengerSourceViewModel.IsPreviewableImage(Item);

    public bool HasExportAction => owner.CanExportAttachment;

    /// <summary>
    /// Until a load reports a state, _state is null and export stays allowed. Only a Missing or
    /// InvalidReference result turns it off.
    /// </summary>
    public bool CanExport => owner.CanExportAttachment && !_disposed && _state is not (MessengerMediaState.Missing or MessengerMediaState.InvalidReference);

    public string OpenLabel => "Expand " + DisplayName;

    public string Caption => Item.Caption ?? string.Empty;

    public bool HasCaption => Caption.Length > 0;

    public Bitmap? Preview => _preview;

    public bool HasPreview => _preview is not null;

    public bool ShowPlaceholder => !HasPreview;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatus))]
    private string statusText;

    public bool HasStatus => StatusText.Length > 0;

    /// <summary>Starts loading the preview once the attachment is realized in the viewport.</summary>
    internal void Realize()
    {
        // A preview already shown, a load in progress or a settled result all mean there is
        // nothing to start.
        if (_disposed || _settled || _preview is not null || _load is not null)
            return;
        var cancellation = owner.CreateMediaLoadCancellation();
        // With no cancellation source from the owner, no load starts and the item stays unsettled,
        // so a later Realize can try again.
        if (cancellation is null)
            return;
        _load = cancellation;
        unchecked { _generation++; }
        _ = LoadAsync(_generation, cancellation.Token);
    }

    /// <summary>Releases the retained bitmap while virtualization recycles the attachment container.</summary>
    internal void Unrealize()
    {
        // Bumping the generation first makes any load still in flight discard its result instead
        // of storing a bitmap for a recycled container.
        _generation++;
        CancelLoad();
        var preview = _preview;
        if (preview is not null)
        {
            _preview = null;
            // Listeners are told the preview is gone before the bitmap is disposed, so the view is
            // not left bound to a disposed image.
            RaisePreviewChanged();
            preview.Dispose();
        }
    }

    /// <summary>Loads the preview for images, or only the media state otherwise. Results that arrive stale or after disposal are discarded.</summary>
    private async Task LoadAsync(int generation, System.Threading.CancellationToken cancellationToken)
    {
        MessengerAttachmentPreview loaded;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the field writes and change
            // notifications below run where the load was started.
            loaded = IsImage
                ? await owner.LoadAttachmentWithStateAsync(Item, allowCameraRollPreview, cancellationToken).ConfigureAwait(true)
                : await owner.LoadAttachmentStateAsync(Item, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) { return; }
        catch (ObjectDisposedException) { return; }

        // A result is stale when Unrealize, Dispose or a newer Realize bumped the generation after
        // this load began. Its bitmap has no other owner, so it is disposed here.
        if (_disposed || generation != _generation)
        {
            loaded.Preview?.Dispose();
            return;
        }

        // The load has finished, so this just clears _load so a later Realize can start a new one.
        CancelLoad();
        // Only a load that yields no bitmap settles the item, so non-images and failed images load
        // once. An image preview dropped by Unrealize can load again on the next Realize.
        _settled = loaded.Preview is null;
        _preview = loaded.Preview;
        _state = loaded.State;
        StatusText = loaded.StatusText;
        OnPropertyChanged(nameof(CanExport));
        ExportCommand.NotifyCanExecuteChanged();
        RaisePreviewChanged();
    }

    private static string InitialStatus(MessageAttachmentContent item)
        => item.IsRemoteOnly ? "The app kept this online only, so it isn't in this backup." : string.Empty;

    private void RaisePreviewChanged()
    {
        OnPropertyChanged(nameof(Preview));
        OnPropertyChanged(nameof(HasPreview));
        OnPropertyChanged(nameof(ShowPlaceholder));
    }

    private void CancelLoad()
    {
        var loaded = _load;
        _load = null;
        if (loaded is not null)
        {
            loaded.Cancel();
            loaded.Dispose();
        }
    }

    /// <summary>Opens the attachment in the shared image viewer.</summary>
    [RelayCommand]
    private Task Open() => owner.ImageViewer.OpenAsync(Item);

    [RelayCommand(CanExecute = nameof(CanExport))]
    private Task Export() => owner.ExportAttachmentAsync(Item);

    public void Dispose()
    {
        _disposed = true;
        unchecked { _generation++; }
        CancelLoad();
        // The command re-reads CanExport, which is now false, so the export button turns off.
        ExportCommand.NotifyCanExecuteChanged();
        _preview?.Dispose();
        _preview = null;
    }
}

/// <summary>Classifies conversations as group or one-to-one.</summary>
public static class MessengerConversationClassifier
{
    /// <summary>True for groups and directory placeholders; unknown kinds fall back to the app fields or the participant count.</summary>
    public static bool IsGroupLike(ConversationSummary conversation)
    {
        if (conversation is null)
            return false;
        return conversation.Kind switch
        {
            MessengerConversationKind.Direct => false,
            MessengerConversationKind.Group or MessengerConversationKind.Channel => true,
            _ => UnknownKindIsGroup(conversation),
        };
    }

    /// <summary>
    /// Unlike IsGroupLike, this treats directory placeholders as not being group chats.
    /// </summary>
    public static bool IsGroupChat(ConversationSummary conversation)
    {
        if (conversation is null)
            return false;
        return conversation.Kind switch
        {
            MessengerConversationKind.Group => true,
            MessengerConversationKind.Direct or MessengerConversationKind.Channel => false,
            _ => UnknownKindIsGroup(conversation),
        };
    }

    /// <summary>
    /// A missing or unparseable "isGroup" value, such as "yes", falls back to the participant
    /// count, so 2 participants give true. "True" or "false" is used as given.
    /// </summary>
    private static bool UnknownKindIsGroup(ConversationSummary conversation)
        => !conversation.AppFields.TryGetValue("isGroup", out var raw) || !bool.TryParse(raw, out var isGroup)
            ? conversation.Participants.Count > 1
            : isGroup;
}
