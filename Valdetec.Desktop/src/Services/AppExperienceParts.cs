namespace Valdetec.Desktop.Services;

/// <summary>The colours a messenger's own look starts from.</summary>
public enum ExperienceTheme
{
    Original,
    Light,
    Dark,
}

public enum ExperienceHeaderAlignment
{
    Leading,
    Centered,
}

public enum ExperienceAvatarShape
{
    Circle,
    RoundedSquare,
    Rounded,
}

/// <summary>A phone screen in points, with the heights the status bar and home indicator keep clear.</summary>
public sealed record LogicalViewport(double Width, double Height, double SafeTop, double SafeBottom);

/// <summary>How an app's chat list draws its rows.</summary>
public sealed record ChatListExperience(
    double RowHeight,
    double AvatarSize,
    ExperienceAvatarShape AvatarShape,
    bool ShowsPreview,
    bool ShowsDate,
    bool ShowsPresence,
    bool ShowsMediaPreview);

/// <summary>How an app's conversation draws its bubbles.</summary>
public sealed record BubbleExperience(
    string IncomingColor,
    string OutgoingColor,
    string IncomingTextColor,
    string OutgoingTextColor,
    double CornerRadius,
    double HorizontalPadding,
    bool ShowsTail,
    bool ShowsSenderAvatar,
    bool TimestampInsideBubble);
