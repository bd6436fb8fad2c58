/*
 * Shared wording for an unexpected failure while reading one category of a backup.
 */
namespace Valdetec.Desktop.ViewModels;

internal static class CategoryPageMessages
{
    internal const string UnexpectedFailure =
        "Valdetec couldn't read this category from this backup. " +
        "Everything else in the backup is still available.";
}
