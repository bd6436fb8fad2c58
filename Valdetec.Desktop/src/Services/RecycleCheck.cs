/*
 * Holds whether a backup may be moved to the Recycle Bin and builds the confirmation dialog for
 * that move.
 */
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Services;

internal sealed record RecycleCheck(string? Refusal, string Question = "", long SizeBytes = 0)
{
    public const string Title = "Move this backup to the Recycle Bin?";
    public const string KeepLabel = "Keep it";
    public const string MoveLabel = "Move to Recycle Bin";

    /// <summary>
    /// A null Refusal is what allows the move.
    /// </summary>
    public bool Allowed => Refusal is null;

    /// <summary>
    /// Marked destructive, with KeepLabel on the deny button.
    /// </summary>
    public ConfirmDialogViewModel Dialog() => new(Title, Question, MoveLabel, destructive: true, denyLabel: KeepLabel);
}
