using Avalonia.Threading;
using Valdetec.Core.Activity;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// A backup's activity listing still being read, followed on the window's thread.
/// </summary>
/// <remarks>
/// <see cref="ActivityEngine"/> knows nothing of Avalonia: it reports on the thread that did the
/// work. This puts the report back on the window's thread, posting at most one notice at a time,
/// and the notice reads the engine's latest log when it runs.
/// </remarks>
public sealed class ActivityFeed : IAsyncDisposable
{
    private readonly ActivityEngine _engine;
    private int _posted;
    private bool _disposed;

    internal ActivityFeed(ActivityEngine engine)
    {
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
        // Log is read before subscribing, so it always holds a value. A change that lands in
        // between still posts a notice, and that notice reads the engine's latest log.
        Log = engine.Current;
        engine.Changed += OnChanged;
    }

    /// <summary>The latest reading of the backup so far.</summary>
    public ActivityLog Log { get; private set; }

    /// <summary>Raised on the window's thread when <see cref="Log"/> has moved on.</summary>
    public event EventHandler? Updated;

    /// <summary>Completes when the engine's listing does.</summary>
    internal Task Completion => _engine.Completion;

    /// <summary>Begins reading.</summary>
    public void Start() => _engine.Start();

    /// <summary>What the home screen says while the page is still being read.</summary>
    public string ReadingText => Reading(Log);

    /// <summary>False once the listing has finished.</summary>
    public bool IsReading => !Log.IsComplete;

    internal static string Reading(ActivityLog log)
    {
        if (log.IsComplete)
        {
            return string.Empty;
        }
        // When several sources are reading at once, the last one in list order is the one named.
        ActivitySourceStatus? reading = log.Sources.LastOrDefault(
            status => status.State == ActivitySourceState.Reading);
        if (reading is null)
        {
            return "Getting ready to read this backup…";
        }
        // An app's title is a name and keeps its case. Other titles are lowercased to sit inside
        // the sentence: "Reading messages…".
        string name = reading.Source.App is not null
            ? reading.Title
            : reading.Title.ToLower(System.Globalization.CultureInfo.CurrentCulture);
        return reading.Count > 0
            ? string.Create(System.Globalization.CultureInfo.CurrentCulture,
                $"Reading {name}… {reading.Count:N0} so far")
            : $"Reading {name}…";
    }

    private void OnChanged(object? sender, EventArgs e)
    {
        // One queued notice is enough: the handler below reads the engine's latest value.
        if (Interlocked.Exchange(ref _posted, 1) == 0)
        {
            Dispatcher.UIThread.Post(Deliver, DispatcherPriority.Background);
        }
    }

    private void Deliver()
    {
        // The flag is cleared before the engine is read. A change that arrives during delivery
        // then posts a fresh notice and is not lost.
        Interlocked.Exchange(ref _posted, 0);
        // A notice queued before disposal still runs on the window's thread, and this makes it do
        // nothing.
        if (_disposed)
        {
            return;
        }
        Log = _engine.Current;
        Updated?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Set before unsubscribing, so a notice already posted sees it when it runs.
        _disposed = true;
        _engine.Changed -= OnChanged;
        await _engine.DisposeAsync().ConfigureAwait(false);
    }
}
