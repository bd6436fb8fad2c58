/*
 * Names the kinds of group event and iMessage App card that MessageDescriptions turns into
 * sentences and labels, each kind choosing one arm of its switches.
 */
namespace Valdetec.Core.Categories;

public enum MessageEventKind
{
    ParticipantAdded,
    ParticipantRemoved,
    Renamed,
    ParticipantLeft,
    GroupPhotoChanged,
    GroupPhotoRemoved,
    BackgroundChanged,
    BackgroundRemoved,
    LocationSharingStarted,
    LocationSharingStopped,
    AudioMessageKept,
    FaceTimeOrSharePlay
}

public enum MessageAppKind
{
    /// <summary>
    /// Value 0, so a default MessageAppKind is this member.
    /// </summary>
    GamePigeonOrThirdParty,
    FaceTime,
    ApplePay,
    Handwriting,
    DigitalTouch,
    Link,
    CheckIn,
    FindMy,
    Poll,
    None,
    /// <summary>
    /// Each alias shares its target's value, so a switch treats them as one member: AppLabel gives
    /// LinkPreview the Link arm, and ThirdParty falls to the title fallback.
    /// </summary>
    ThirdParty = GamePigeonOrThirdParty,
    Payment = ApplePay,
    Safety = CheckIn,
    LinkPreview = Link,
}

/// <param name="Title">The rename, or an empty value when the conversation's name was removed.</param>
public sealed record MessageEvent(MessageEventKind Kind, string? ActorId, bool ActorIsMe, string? TargetId, string? Title);

/// <param name="Preview">A preview image for the content.</param>
public sealed record MessageAppContent(MessageAppKind Kind, string? BundleId, string? Title = null, string? Summary = null, string? Url = null, string? SiteName = null, MessageAttachment? Preview = null);
