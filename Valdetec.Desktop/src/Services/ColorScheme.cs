using Avalonia.Media;

namespace Valdetec.Desktop.Services;

/// <summary>
/// One named, complete colour scheme — a whole skin in a single record.
///
/// A scheme covers the *flat* colours: surfaces, text, borders, the accent
/// family and the semantic status pairs. It carries no gradients.
/// </summary>
public sealed record ColorScheme(
    string Id,
    string Name,
    bool IsDark,
    string Description,
    ColorSchemeColors Colors);

/// <summary>
/// Every colour token one scheme provides, as `Color` values, grouped by role.
/// </summary>
public sealed class ColorSchemeColors
{
    // ── Surfaces & structure ─────────────────────────────────────
    public required Color Page { get; init; }
    /// <summary>
    /// Every token is required and init-only. Each scheme's initialiser must set all of them or it
    /// won't compile, and its colours can't change after that. Adding a token means adding it to
    /// every scheme. ColorScheme compares Colors by reference, because this is a class, so two
    /// schemes with identical tokens in separate instances are unequal.
    /// </summary>
    public required Color Surface { get; init; }
    public required Color SurfaceAlt { get; init; }
    public required Color Sidebar { get; init; }
    public required Color Popup { get; init; }
    public required Color BorderSubtle { get; init; }  // resting card
    public required Color BorderStrong { get; init; }  // separators, input edges

    // ── Text ─────────────────────────────────────────────────────
    public required Color TextPrimary { get; init; }
    public required Color TextSecondary { get; init; }
    public required Color TextInverse { get; init; }

    // ── Controls ─────────────────────────────────────────────────
    public required Color ControlFill { get; init; }
    /// <summary>
    /// Hover and pressed are separate tokens, so each scheme sets them explicitly rather than
    /// deriving them from ControlFill.
    /// </summary>
    public required Color ControlFillHover { get; init; }
    public required Color ControlFillPressed { get; init; }
    public required Color ControlStroke { get; init; }
    public required Color ControlStrokeHover { get; init; }
    public required Color ControlStrokeDisabled { get; init; }
    public required Color ControlBorder { get; init; }

    // ── Translucent layers ───────────────────────────────────────
    public required Color HoverOverlay { get; init; }
    public required Color PressedOverlay { get; init; }
    public required Color Scrim { get; init; }         // modal-dialog backdrop
    public required Color BarTrack { get; init; }      // unfilled track of a bar visual

    // ── Tooltips ─────────────────────────────────────────────────
    public required Color ToolTipBackground { get; init; }
    public required Color ToolTipForeground { get; init; }
    public required Color ToolTipBorder { get; init; }

    // ── Accent family ────────────────────────────────────────────
    public required Color Accent { get; init; }
    public required Color AccentHover { get; init; }
    public required Color AccentPressed { get; init; }
    public required Color AccentOnSoft { get; init; }
    public required Color AccentSoft { get; init; }
    public required Color AccentSoftStrong { get; init; }
    public required Color CheckedFill { get; init; }
    public required Color CheckedFillHover { get; init; }

    // Filled-button family.
    public required Color AccentFill { get; init; }
    /// <summary>
    /// This family is separate from Accent/AccentHover/AccentPressed, so a scheme can give filled
    /// buttons a different shade from other accent uses.
    /// </summary>
    public required Color AccentFillHover { get; init; }
    public required Color AccentFillPressed { get; init; }
    // Text/glyph ink on any accent-filled background.
    public required Color OnAccentFill { get; init; }

    // ── Semantic status ──────────────────────────────────────────
    public required Color Success { get; init; }
    public required Color SuccessOnSoft { get; init; }
    public required Color SuccessSoft { get; init; }
    public required Color Warning { get; init; }
    public required Color WarningOnSoft { get; init; }
    public required Color WarningSoft { get; init; }
    public required Color Danger { get; init; }
    public required Color DangerOnSoft { get; init; }
    public required Color DangerSoft { get; init; }
}
