using System.Collections.Concurrent;
using Valdetec.Core.Categories;

namespace Valdetec.Core.Sessions;

/// <summary>
/// The steps currently running against the opened backup, and the
/// announcement that another started, finished or moved forward.
/// </summary>
/// <remarks>
/// A step is added when it starts and removed when it completes.
/// </remarks>
public sealed class BackupReadActivity
{
    /// <summary>
    /// The closest together two announcements may come. Steps progress on every
    /// block, so an announcement per report would mean a notification on every
    /// block.
    /// </summary>
    private const long MinimumAnnounceIntervalMs = 60;

    private readonly Lock _gate = new();
    private readonly List<Step> _steps = [];
    private readonly TimeProvider _clock;
    /// <summary>
    /// Written and read with Interlocked because reports may come from any thread. Throttling reads
    /// Environment.TickCount64, not the injected clock, so a test clock doesn't change which
    /// reports are announced.
    /// </summary>
    private long _lastAnnounced;

    public BackupReadActivity(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>The step most recently started and still running, or none.</summary>
    public BackupReadStep? Current
    {
        get
        {
            // Steps are appended as they start, so the last one is the most recently started.
            lock (_gate)
                return _steps is [.., { } latest] ? latest.Snapshot : null;
        }
    }

    /// <summary>Every step that is running right now.</summary>
    public IReadOnlyList<BackupReadStep> Running
    {
        get
        {
            lock (_gate)
                return [.. _steps.Select(step => step.Snapshot)];
        }
    }

    /// <summary>
    /// Reports that a step started, finished, or moved forward, so that every
    /// client may redraw.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// The most recently started step that has been running for at least
    /// <paramref name="atLeast"/>, or none, with how long until one reaches
    /// that age.
    /// </summary>
    /// <remarks>
    /// <paramref name="lookAgainIn"/> is null when no running step is younger
    /// than <paramref name="atLeast"/>; otherwise a caller still looking for
    /// one asks again when this long has passed.
    /// </remarks>
    public BackupReadStep? CurrentRunningFor(TimeSpan atLeast, out TimeSpan? lookAgainIn)
        => CurrentRunningFor(atLeast, include: null, out lookAgainIn);

    /// <summary>
    /// As <see cref="CurrentRunningFor(TimeSpan, out TimeSpan?)"/>, but only of
    /// the steps <paramref name="include"/> matches.
    /// </summary>
    public BackupReadStep? CurrentRunningFor(
        TimeSpan atLeast, Func<BackupReadStep, bool>? include, out TimeSpan? lookAgainIn)
    {
        lookAgainIn = null;
        lock (_gate)
        {
            // Walks newest to oldest, so the first matching step that is old enough wins. Each
            // younger matching step overwrites lookAgainIn, and older ones need less, so it ends
            // as the shortest wait: with atLeast 500 ms and steps 100 and 300 ms old, 200 ms.
            for (var index = _steps.Count - 1; index >= 0; index--)
            {
                var step = _steps[index];
                if (include != null && !include(step.Snapshot))
                    continue;
                var earned = _clock.GetElapsedTime(step.Started);
                if (earned >= atLeast)
                    return step.Snapshot;
                lookAgainIn = atLeast - earned;
            }
        }
        return null;
    }

    /// <summary>Starts <paramref name="description"/> as a step of the work, and returns its progress reporter.</summary>
    public IBackupReadStep Begin(
        string description, long total = 0, bool isBytes = false, CategoryId? category = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(description);
        var step = new Step(
            this,
            new BackupReadStep(description, Done: 0, Math.Max(0, total), isBytes) { Category = category },
            _clock.GetTimestamp());
        lock (_gate) _steps.Add(step);
        Announce(force: true);
        return step;
    }

    private void Advance(Step step, long done)
    {
        // The record is replaced whole under the lock, so readers never see a half-written step.
        // Negative counts read as 0, and Done isn't held to Total.
        lock (_gate) step.Snapshot = step.Snapshot with { Done = Math.Max(0, done) };
        Announce(force: false);
    }

    private void End(Step step)
    {
        // Remove fails when the step was already disposed, so a second Dispose announces nothing.
        lock (_gate)
            if (!_steps.Remove(step))
                return;
        Announce(force: true);
    }

    private void Announce(bool force)
    {
        var now = Environment.TickCount64;
        // A forced announcement also restarts the window, so a report right after a start or end
        // is dropped and shows only at the next announcement. Handlers run on the reporting
        // thread, outside the lock.
        if (!force && now - Interlocked.Read(ref _lastAnnounced) < MinimumAnnounceIntervalMs)
            return;
        Interlocked.Exchange(ref _lastAnnounced, now);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public override string ToString() => Current?.Description ?? "idle";

    private sealed class Step(BackupReadActivity owner, BackupReadStep snapshot, long started)
        : IBackupReadStep
    {
        public BackupReadStep Snapshot { get; set; } = snapshot;
        public long Started { get; } = started;

        public void Report(long done) => owner.Advance(this, done);
        public void Dispose() => owner.End(this);
    }
}
