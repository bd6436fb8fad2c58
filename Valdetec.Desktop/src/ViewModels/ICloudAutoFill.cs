using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Serilog;
using Valdetec.Core.Errors;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Re-fetches the originals iCloud has since moved back into the cloud, once a
/// day, for each backup that was kept the whole of the way: the photos and
/// videos already copied, and the metadata already written.
///
/// It runs while Valdetec is running. iCloud asks you to sign in again from
/// time to time, and after a restart unless <c>Stay signed in</c> is on – so it
/// only ever asks again; it never signs anyone in on its own, and it never
/// opens a window by itself.
/// </summary>
public sealed partial class ICloudAutoFill : ObservableObject
{
    /// <summary>
    /// Both delays count from Start. With no check on record, the first one comes two minutes in,
    /// and one comes 30 seconds after a backup finishes.
    /// </summary>
    internal static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(2);
    internal static readonly TimeSpan AfterBackupDelay = TimeSpan.FromSeconds(30);

    // How often the login is checked on its own once one is logged in, so the
    // login does not expire for lack of something to download.
    internal static readonly TimeSpan KeepAliveInterval = TimeSpan.FromHours(3);
    /// <summary>
    /// The first keep-alive comes this long after Start, not a whole KeepAliveInterval later.
    /// </summary>
    internal static readonly TimeSpan StartupSessionCheck = TimeSpan.FromSeconds(30);

    private readonly ICloudFetchFlow _flow;
    /// <summary>
    /// One set per backup root, created on first use and handed to every run for that backup, so
    /// whatever the flow records in it lasts between checks for as long as this object does.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _notInCloud = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The last text for each backup root. It is overwritten on each run and never cleared.
    /// </summary>
    private readonly Dictionary<string, string> _results = new(StringComparer.OrdinalIgnoreCase);

    private DateTimeOffset _startedAt;
    private DateTimeOffset _lastKeepAlive;
    private Task? _keepingAlive;
    private DateTimeOffset? _soon;
    private bool _askedToSignIn;
    private Task? _running;
    private Avalonia.Threading.DispatcherTimer? _timer;

    internal TimeProvider Clock { get; private set; } = TimeProvider.System;

    internal ICloudAutoFill(ICloudFetchFlow flow)
    {
        _flow = flow;
        _startedAt = Clock.GetUtcNow();
        _lastKeepAlive = _startedAt;

        State = IsOn ? ICloudAutoFillState.Waiting : ICloudAutoFillState.Off;
        ICloud.PropertyChanged += OnICloudChanged;
    }

    private ICloudPhotos ICloud => _flow.ICloud;

    public bool IsOn => ICloud.HasAutomaticWork;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(NeedsSignIn), nameof(IsChecking))]
    public partial ICloudAutoFillState State { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    public partial string? Problem { get; private set; }

    /// <summary>What keeping the iCloud Photos copy in step did on its last go.</summary>
    public string? LibraryResult { get; private set; }

    public bool NeedsSignIn => State == ICloudAutoFillState.NeedsSignIn;

    public bool IsChecking => State == ICloudAutoFillState.Checking;

    /// <summary>When the next check is going to happen.</summary>
    public DateTimeOffset NextCheck
    {
        get
        {
            var due = ICloud.LastAutoCheck is { } last
                ? last + TimeSpan.FromHours(ICloud.AutoFillHours)
                : _startedAt + FirstCheckDelay;

            var soon = _soon;
            // The earlier of the daily due time and a pending soon check wins. For example, last
            // check 10:00 with AutoFillHours 24 is due 10:00 tomorrow, but a backup finishing at
            // 14:00 makes it 14:00:30.
            return soon is null || soon > due ? due : soon.Value;
        }
    }

    /// <summary>One line for the start page’s iCloud card.</summary>
    public string StatusText
    {
        get
        {
            if (!ICloud.IsEnabled)
            {
                return "Off.";
            }

            if (!IsOn)
            {
                return "Nothing is kept in sync. Turn on Keep in sync on a backup's Sync with iCloud page, or Keep up to date for the iCloud Photos copy on the home page.";
            }

            var near = Near(NextCheck);

            return State switch
            {
                ICloudAutoFillState.Checking => "Checking now…",
                ICloudAutoFillState.NeedsSignIn =>
                    "Waiting for you to sign in to iCloud: there are originals to fetch. iCloud asks you to sign in again from time to time, and after Valdetec restarts unless Stay signed in is on.",
                ICloudAutoFillState.Problem => $"{Problem} Next check {near}.",
                _ => ICloud.LastAutoCheck is { } last
                    ? $"Last checked {SizeFormat.DateTime(last)}. Next check {near}."
                    : $"First check {near}.",
            };
        }
    }

    /// <summary>What it did for one kept backup on its last go, or <c>null</c> if it has not checked it yet.</summary>
    public string? ResultFor(string backupRoot) =>
        _results.TryGetValue(ICloudPhotos.Key(backupRoot), out var text) ? text : null;

    /// <summary>The check last started, so a test can wait for it.</summary>
    internal Task Running => _running ?? Task.CompletedTask;

    internal void UseClock(TimeProvider clock)
    {
        Clock = clock;
        // Restarting the clock moves the first check and the keep-alive to count from the new
        // clock's now.
        _startedAt = clock.GetUtcNow();
        _lastKeepAlive = _startedAt;
        Refresh();
    }

    public void Start()
    {
        // Calling it again does nothing, so there is only one timer.
        if (_timer is not null)
        {
            return;
        }

        _startedAt = Clock.GetUtcNow();
        // Backdated so that now minus _lastKeepAlive reaches KeepAliveInterval 30 seconds after
        // start.
        _lastKeepAlive = _startedAt - KeepAliveInterval + StartupSessionCheck;

        // Thirty seconds is short enough to notice a change of sign-in, and
        // there is nothing here that moves an image – one check is one
        // comparison, and the work it finds time for takes minutes.
        _timer = new Avalonia.Threading.DispatcherTimer(
            TimeSpan.FromSeconds(30),
            Avalonia.Threading.DispatcherPriority.Background,
            (_, _) => TickAsync());
        _timer.Start();

        Refresh();
    }

    /// <summary>
    /// A backup just finished copying. Its freshest photos are what iCloud is
    /// most likely to have taken back, so the next check for it is scheduled
    /// soon after the copy finished, not in a day. Too many copies in a row
    /// cost nothing – every one after the first finds the copy either already
    /// in step or skipped.
    /// </summary>
    public void BackupFinished(string? backupRoot)
    {
        if (string.IsNullOrEmpty(backupRoot) || !IsOn || !ICloud.IsKeptFilled(backupRoot))
        {
            return;
        }

        _soon = Clock.GetUtcNow() + AfterBackupDelay;
        Refresh();
    }

    /// <summary>For the test hook: check now, whatever the schedule says.</summary>
    public Task CheckNowAsync() => RunAsync();

    /// <summary>One tick of the timer: keep the login alive, then check if it is time.</summary>
    internal async Task TickAsync()
    {
        // Awaited first, so a check never starts while this tick's keep-alive is still running.
        await KeepAliveIfDueAsync();

        // A tick does nothing while a run is going. RunAsync guards the same way for callers that
        // skip this test.
        if (IsOn && (_running is null || _running.IsCompleted) && Clock.GetUtcNow() >= NextCheck)
        {
            await RunAsync();
        }
    }

    /// <summary>A check of the login itself still under way, if there is one (tests).</summary>
    internal Task KeepingAlive => _keepingAlive ?? Task.CompletedTask;

    /// <summary>The keep-alive half of a tick, on its own, so a test can await it (tests).</summary>
    internal Task KeepingAliveTickAsync() => KeepAliveIfDueAsync();

    private Task KeepAliveIfDueAsync()
    {
        var now = Clock.GetUtcNow();

        // There is no keep-alive while signed out, while the flow is busy, or while the last one
        // is still running.
        if (!ICloud.IsEnabled || !ICloud.IsSignedIn || _flow.IsBusy
            || (_keepingAlive is { IsCompleted: false })
            || now - _lastKeepAlive < KeepAliveInterval)
        {
            return Task.CompletedTask;
        }

        // It lives the whole of the way, so iCloud loses its patience with it
        // if there is nothing to download and the login is never checked.
        _lastKeepAlive = now;
        // The time is stamped before the call, so a failing refresh is retried only after another
        // KeepAliveInterval, not on every tick.
        return _keepingAlive = KeepAliveAsync();
    }

    private async Task KeepAliveAsync()
    {
        // Only a false result while something is kept asks for sign-in. ConfigureAwait(true) keeps
        // the continuation on the captured context, so State and Refresh run there.
        if (await ICloud.RefreshSessionAsync(CancellationToken.None).ConfigureAwait(true) is false && IsOn)
        {
            State = ICloudAutoFillState.NeedsSignIn;
        }

        Refresh();
    }

    private Task RunAsync()
    {
        // Overlapping callers get the run already under way rather than starting a second one.
        if (_running is not null && !_running.IsCompleted)
        {
            return _running;
        }

        return _running = RunCoreAsync();
    }

    private async Task RunCoreAsync()
    {
        // The soon time is used up by this run. A backup finishing during the run sets it again.
        _soon = null;

        if (!IsOn)
        {
            State = ICloudAutoFillState.Off;
            return;
        }

        State = ICloudAutoFillState.Checking;
        Problem = null;

        var problems = new List<string>();
        var signIn = false;
        var saved = 0;

        foreach (var kept in ICloud.KeptFilled)
        {
            if (!IsOn)
            {
                break;
            }

            if (!_notInCloud.TryGetValue(kept.Root, out var notInCloud))
            {
                notInCloud = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _notInCloud[kept.Root] = notInCloud;
            }

            ICloudFillRun run;
            try
            {
                run = await _flow.FillInAsync(kept, notInCloud, CancellationToken.None);
            }
            catch (Exception ex) when (ex is BackupException or IOException or UnauthorizedAccessException or InvalidOperationException or OperationCanceledException)
            {
                Log.Warning(ex, "The automatic iCloud fill-in could not check a backup.");
                // One backup's failure becomes its result text and problem, and the loop goes on
                // to the next backup.
                run = new ICloudFillRun(0, "It could not be checked.", false, $"Not checked: {ex.Message}");
            }

            _results[kept.Root] = run.Text;
            saved += run.Saved;
            signIn |= run.NeedsSignIn;

            if (run.Problem is { } problem)
            {
                problems.Add($"{kept.Name}: {problem}");
            }
        }

        // The library's own iCloud Photos copy is checked the same way.
        if (IsOn && ICloud.LibraryKeepSynced && ICloud.LibraryFolder is not null)
        {
            ICloudFillRun run;
            try
            {
                run = await _flow.SyncLibraryAutomaticallyAsync();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or OperationCanceledException)
            {
                Log.Warning(ex, "The automatic iCloud sync could not update the library copy.");
                run = new ICloudFillRun(0, "It could not be updated.", false, $"Not updated: {ex.Message}");
            }

            LibraryResult = run.Text;
            saved += run.Saved;
            signIn |= run.NeedsSignIn;

            if (run.Problem is { } problem)
            {
                problems.Add($"iCloud Photos copy: {problem}");
            }
        }

        // Turned off partway through: LastAutoCheck is left as it was, and no ICloudAutoChecked
        // message is sent.
        if (!IsOn)
        {
            State = ICloudAutoFillState.Off;
            Refresh();
            return;
        }

        // This moves the daily due time forward by AutoFillHours.
        ICloud.LastAutoCheck = Clock.GetUtcNow();
        Log.Information(
            "Automatic iCloud sync checked {Count} backups and the library copy ({Library}): {Saved} files saved, sign-in needed: {SignIn}, problems: {Problems}.",
            ICloud.KeptFilled.Count, ICloud.LibraryKeepSynced, saved, signIn, problems.Count);

        // Signed in again in the meantime: check again right away instead of asking.
        if (signIn && ICloud.IsSignedIn)
        {
            // The next tick, within 30 seconds, finds NextCheck already reached and runs again.
            _soon = Clock.GetUtcNow();
            signIn = false;
        }

        if (signIn)
        {
            State = ICloudAutoFillState.NeedsSignIn;

            // Asked only once, until the next sign-in.
            if (!_askedToSignIn)
            {
                _askedToSignIn = true;
                _flow.NotifySignInNeeded();
            }
        }
        else if (problems.Count > 0)
        {
            Problem = string.Join(" ", problems);
            State = ICloudAutoFillState.Problem;
        }
        else
        {
            State = ICloudAutoFillState.Waiting;
        }

        Refresh();
        WeakReferenceMessenger.Default.Send(new ICloudAutoChecked());
    }

    private void OnICloudChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Signed in: retry what was missing, and stop asking.
            case nameof(ICloudPhotos.IsSignedIn) when ICloud.IsSignedIn:
                _askedToSignIn = false;

                if (State == ICloudAutoFillState.NeedsSignIn)
                {
                    // Not awaited. If a run is already going, RunAsync hands that one back.
                    RunAsync();
                }

                break;

            case nameof(ICloudPhotos.KeptFilled):
            case nameof(ICloudPhotos.IsEnabled):
            case nameof(ICloudPhotos.LibraryKeepSynced):
            case nameof(ICloudPhotos.LibraryFolder):

                // Whether the daily check should be doing anything.
                if (!IsOn)
                {
                    // Only moves between Off and Waiting. Other states stay as they are.
                    State = ICloudAutoFillState.Off;
                }
                else if (State == ICloudAutoFillState.Off)
                {
                    State = ICloudAutoFillState.Waiting;
                }

                Refresh();
                break;

            case nameof(ICloudPhotos.AutoFillHours):
            case nameof(ICloudPhotos.LastAutoCheck):
                Refresh();
                break;
        }
    }

    private void Refresh()
    {
        OnPropertyChanged(nameof(IsOn));
        OnPropertyChanged(nameof(NextCheck));
        OnPropertyChanged(nameof(StatusText));
    }

    private string Near(DateTimeOffset when)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var now = Clock.GetUtcNow();
        var distance = when - now;

        // Times already past also read "in a moment".
        if (distance <= TimeSpan.FromMinutes(1))
        {
            return "in a moment";
        }

        if (distance < TimeSpan.FromHours(1))
        {
            // Minutes round up: 90 seconds shows "in about 2 minutes".
            return string.Create(culture, $"in about {Math.Ceiling(distance.TotalMinutes):N0} minutes");
        }

        // Today is just a time, any other day a date and a time – both in the local clock.
        var local = when.ToLocalTime();

        // Both sides are local, so "today" follows the user's calendar day, not UTC.
        return local.Date == now.ToLocalTime().Date
            ? $"about {local.ToString("t", culture)}"
            : $"about {local.ToString("g", culture)}";
    }
}
