namespace Valdetec.Core.Categories;

/// <summary>
/// Describes decoded message events, app cards and reactions in words a person can read.
/// <para>
/// A group changes its name, its photo, its background and who is in it, starts or stops sharing a location, keeps
/// an audio message, or starts a FaceTime call or a SharePlay activity; an iMessage App card is a GamePigeon game,
/// an Apple Pay transfer, a link with its own title and description or a piece of Digital Touch. Each of those
/// decodes to something quite different from a text, so the wording for them is kept here.
/// </para>
/// </summary>
public static class MessageDescriptions
{
    /// <summary>A sentence for one decoded group event, naming people through <paramref name="displayName"/> where that can make the sentence clearer.</summary>
    /// <param name="displayName">
    /// Maps a chat handle to a contact name, or gives back nothing for a handle it does not know.
    /// Optional, because this is a pure description.
    /// </param>
    /// <returns>A sentence a person can be shown, not a key to translate.</returns>
    public static string EventSentence(MessageEvent messageEvent, Func<string, string?>? displayName = null)
    {
        ArgumentNullException.ThrowIfNull(messageEvent);
        // The raw handle is used when there is no lookup, or when it returns null or an empty
        // name.
        string Name(string handle) => displayName?.Invoke(handle) is { Length: > 0 } name ? name : handle;

        // ActorIsMe wins over ActorId. The missing-actor word is capitalised because it starts the
        // sentence, and the missing-target word is not because it falls mid-sentence.
        var actor = messageEvent.ActorIsMe ? "You" : messageEvent.ActorId is { Length: > 0 } actorId ? Name(actorId) : "Someone";
        var target = messageEvent.TargetId is { Length: > 0 } targetId ? Name(targetId) : "someone";
        // The guarded Renamed arm must stay above the plain one. A null or empty Title means the
        // name was removed.
        return messageEvent.Kind switch
        {
            MessageEventKind.ParticipantAdded => $"{actor} added {target} to the conversation.",
            MessageEventKind.ParticipantRemoved => $"{actor} removed {target} from the conversation.",
            MessageEventKind.Renamed when messageEvent.Title is { Length: > 0 } title => $"{actor} named the conversation “{title}”.",
            MessageEventKind.Renamed => $"{actor} removed the conversation name.",
            MessageEventKind.ParticipantLeft => $"{actor} left the conversation.",
            MessageEventKind.GroupPhotoChanged => $"{actor} changed the group photo.",
            MessageEventKind.GroupPhotoRemoved => $"{actor} removed the group photo.",
            MessageEventKind.BackgroundChanged => $"{actor} changed the conversation background.",
            MessageEventKind.BackgroundRemoved => $"{actor} removed the conversation background.",
            MessageEventKind.LocationSharingStarted => $"{actor} started sharing location.",
            MessageEventKind.LocationSharingStopped => $"{actor} stopped sharing location.",
            MessageEventKind.AudioMessageKept => $"{actor} kept an audio message.",
            MessageEventKind.FaceTimeOrSharePlay => $"{actor} started a FaceTime or SharePlay activity.",
            _ => "Conversation event."
        };
    }

    /// <summary>A short label for one iMessage App card: what kind of content it is and what the content says.</summary>
    public static string AppLabel(MessageAppContent app)
    {
        ArgumentNullException.ThrowIfNull(app);
        // Blank or whitespace values count as missing, so a blank Title falls back to Summary. The
        // result is trimmed, or null when both are blank.
        var title = FirstNonEmpty(app.Title, app.Summary);
        return app.Kind switch
        {
            MessageAppKind.Link => $"Link: {FirstNonEmpty(app.Title, app.SiteName, Host(app.Url), app.Url) ?? "shared link"}",
            MessageAppKind.ApplePay => title is not null ? $"Apple Pay: {title}" : "Apple Pay",
            MessageAppKind.Handwriting => "Handwritten message",
            MessageAppKind.DigitalTouch => "Digital Touch message",
            MessageAppKind.CheckIn => title is not null ? $"Check In: {title}" : "Check In",
            MessageAppKind.FindMy => title is not null ? $"Find My: {title}" : "Find My",
            MessageAppKind.Poll => title is not null ? $"Poll: {title}" : "Poll",
            // GamePigeon games and third party iMessage Apps are labelled by their own title.
            _ => title ?? "App message"
        };
    }

    /// <summary>The verb a sentence about one reaction tally uses, for example <c>loved</c> for a love reaction.</summary>
    /// <remarks>
    /// Covers Love, Like, Dislike, Laugh, Emphasize, Question and <see cref="TapbackKind.Sticker"/>; any other
    /// reaction uses its emoji, or <c>reacted to</c> when it has none.
    /// </remarks>
    public static string TapbackVerb(TapbackSummary tapback)
    {
        ArgumentNullException.ThrowIfNull(tapback);
        return tapback.Kind switch
        {
            TapbackKind.Loved => "loved",
            TapbackKind.Liked => "liked",
            TapbackKind.Disliked => "disliked",
            TapbackKind.Laughed => "laughed at",
            TapbackKind.Emphasized => "emphasized",
            TapbackKind.Questioned => "questioned",
            TapbackKind.Sticker => "sticker",
            _ => tapback.Emoji ?? "reacted to"
        };
    }

    /// <summary>A reaction's own symbol, falling back to the reaction's emoji.</summary>
    public static string TapbackGlyph(TapbackSummary tapback)
    {
        ArgumentNullException.ThrowIfNull(tapback);
        return tapback.Kind switch
        {
            TapbackKind.Loved => "❤\uFE0F",
            TapbackKind.Liked => "👍",
            TapbackKind.Disliked => "👎",
            TapbackKind.Laughed => "😄",
            TapbackKind.Emphasized => "‼\uFE0F",
            TapbackKind.Questioned => "❓",
            _ => tapback.Emoji ?? "❔"
        };
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed. Returns null when none
    /// qualify.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();

    /// <summary>
    /// Null, relative or unparsable URLs give null, and so does a parsed URI with an empty host.
    /// </summary>
    private static string? Host(string? url) =>
        url is not null && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host is { Length: > 0 } host
            ? host
            : null;
}
