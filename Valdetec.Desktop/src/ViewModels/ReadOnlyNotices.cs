namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The sentences that tell the reader a backup is only ever looked at,
/// never changed. They live in one place so the same promise is worded
/// the same way everywhere.
/// </summary>
public static class ReadOnlyNotices
{
    /// <summary>
    /// These are compile-time constants, so other assemblies embed the text and need rebuilding
    /// when it changes.
    /// </summary>
    public const string CopiedData =
        "Valdetec reads a temporary copy of this data and deletes it when you " +
        "close the backup. Your backup is never changed.";

    public const string Photos =
        "Saving copies the original photos and videos out exactly as they are. " +
        "Your backup is never changed.";

    public const string Apps =
        "Show its files opens an app's own files in File System. " +
        "Your backup is never changed.";

    /// <summary>
    /// The only notice that does not end with "Your backup is never changed."
    /// </summary>
    public const string Overview =
        "Valdetec only reads this backup. Nothing in it is ever changed.";
}
