using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Whether a place backups are looked for can be reached now, checked off the window's thread and
/// given up on after <see cref="CheckTimeout"/>, so a drive that stopped answering blocks nothing.
/// </summary>
internal static class ScanRootStatus
{
    /// <summary>How long one folder may take to answer before it counts as not reachable.</summary>
    public static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(5);

    /// <param name="userChosen">A folder the person added; a built-in one that is missing is simply not made yet.</param>
    /// <param name="exists">The folder test; null uses the file system.</param>
    public static async Task<ScanRootState> ClassifyAsync(string path, bool userChosen, Func<string, bool>? exists, TimeSpan timeout)
    {
        Func<string, bool> test = exists ?? Directory.Exists;
        try
        {
            if (await Task.Run(() => test(path)).WaitAsync(timeout).ConfigureAwait(true))
            {
                return ScanRootState.Available;
            }

            if (await Task.Run(() => DriveSpace.MissingRoot(path)).WaitAsync(timeout).ConfigureAwait(true) is not null)
            {
                return ScanRootState.NotConnected;
            }
        }
        catch (TimeoutException)
        {
            return ScanRootState.NotReachable;
        }

        return userChosen ? ScanRootState.NotReachable : ScanRootState.NotCreatedYet;
    }
}
