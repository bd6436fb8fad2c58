/*
 * Small view models and records for the messenger search and filter UI. A search hit is shown with
 * its app display name, sender, snippet and local time. Simple records pair a scope, media type or
 * theme with its label. The filter chip and scope view models expose an observable IsActive that
 * starts from the constructor argument.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using Valdetec.Core.Messaging;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>A cross-app search hit in the sidebar list.</summary>
public sealed class MessengerSearchHitViewModel(MessengerSearchHit hit, MessengerSearchQuery? query = null)
{
    public MessengerSearchHit Hit { get; } = hit;

    public MessengerSearchQuery? Query { get; } = query;

    /// <summary>
    /// A static cache shared by all hits, keyed by app. Each name is looked up once in a fresh
    /// registry and falls back to the enum's ToString when no profile matches.
    /// </summary>
    private static readonly ConcurrentDictionary<MessengerAppId, string> AppNames = new();

    public string AppText => AppNames.GetOrAdd(
        Hit.App,
        static app => new AppExperienceProfileRegistry().Profiles.FirstOrDefault(profile => profile.App == app)?.DisplayName
            ?? app.ToString());

    /// <summary>
    /// Owner messages always read "You"; otherwise the sender is shown, or "Unknown sender" when it
    /// is null.
    /// </summary>
    public string SenderText => Hit.IsFromOwner ? "You" : Hit.Sender ?? "Unknown sender";

    public string Snippet => Hit.Snippet;

    /// <summary>
    /// The "g" format is a short date with a short time in the current culture; it is empty when
    /// there is no timestamp.
    /// </summary>
    public string DateText => Hit.Timestamp?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? string.Empty;
}

/// <summary>A selectable message-search scope.</summary>
public sealed record MessengerSearchScopeOption(MessengerSearchScope Scope, string Label);

public sealed record MessengerMediaFilterOption(string? MediaType, string Label);

/// <summary>A selectable theme row.</summary>
public sealed record MessengerThemeChoice(ExperienceTheme Theme, string Label);

/// <summary>One conversation filter chip above the inbox.</summary>
public sealed partial class MessengerInboxFilterViewModel(string title, bool isActive) : ViewModelBase
{
    public string Title { get; } = title;

    /// <summary>
    /// The generated property raises change notifications so the chip's active style can update.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    public partial bool IsActive { get; set; } = isActive;
}

public sealed partial class MessengerConversationScopeViewModel(string title, bool isActive) : ViewModelBase
{
    public string Title { get; } = title;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    public partial bool IsActive { get; set; } = isActive;
}
