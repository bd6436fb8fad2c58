using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One line of background work still running: what it is doing, how far it has got,
/// and what it is applying to.
/// </summary>
public sealed record BackgroundWorkLine(string Text, double? Fraction, string? Detail = null);

/// <summary>
/// Everything background work is doing at once: a line for each piece of work, and
/// whether any work is still running.
/// </summary>
public sealed record BackgroundWorkState(IReadOnlyList<BackgroundWorkLine> Lines, bool Busy)
{
    /// <summary>Nothing running; the state before work has been written down.</summary>
    public static BackgroundWorkState Idle { get; } = new([], Busy: false);
}

/// <summary>
/// Turns the running background work into the text at the foot of the window.
///
/// Polled while work is running, and read again at once when work reports a change.
/// </summary>
public sealed partial class BackgroundWorkViewModel : ViewModelBase
{
    /// <summary>
    /// How often the banner is looked at while there is something running.
    /// </summary>
    internal static readonly TimeSpan LookAgainEvery = TimeSpan.FromMilliseconds(250);

    private readonly Func<BackgroundWorkState> _read;
    private DispatcherTimer? _timer;

    /// <summary>1 while a repaint has been asked for and has not yet been given. A flag, not a queue.</summary>
    private int _poked;

    public BackgroundWorkViewModel(Func<BackgroundWorkState> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        _read = read;
    }

    /// <summary>What is happening in the background right now.</summary>
    [ObservableProperty]
    public partial string? Text { get; private set; }

    /// <summary>
    /// What the work in hand is applying to: the model being described, the file being
    /// copied.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDetail))]
    [NotifyPropertyChangedFor(nameof(DetailSuffix))]
    public partial string? Detail { get; private set; }

    /// <summary>How much of the step is done, from 0 to 1. Ignored while <see cref="IsIndeterminate"/> is set.</summary>
    [ObservableProperty]
    public partial double Fraction { get; private set; }

    /// <summary>True when the work does not yet know how long it has left; the line shows a live bar instead.</summary>
    [ObservableProperty]
    public partial bool IsIndeterminate { get; private set; }

    /// <summary>
    /// Everything running, a line for each piece of work, with what it is applying to
    /// beneath it.
    /// </summary>
    [ObservableProperty]
    public partial string? Summary { get; private set; }

    [ObservableProperty]
    public partial bool IsVisible { get; private set; }

    public bool HasDetail => Detail is not null;

    /// <summary>The detail with its leading separator, for a single binding.</summary>
    public string DetailSuffix => Detail is null ? string.Empty : "  ·  " + Detail;

    /// <summary>
    /// Says the state has changed, so the banner is read again at once rather than at
    /// the next tick.
    ///
    /// Coalesced, because one moment of announcing work often comes as several reports
    /// and a repaint answers for all of them at once.
    /// </summary>
    public void Poke()
    {
        // Exchange returns the old value. A 1 means a refresh is already on its way, and it will
        // read whatever state is current when it runs.
        if (Interlocked.Exchange(ref _poked, value: 1) == 1)
        {
            return;
        }

        // Already on the UI thread, so refresh inline rather than waiting for a posted call.
        if (Dispatcher.UIThread.CheckAccess())
        {
            Refresh();
            return;
        }

        // The properties and the timer are touched only on the UI thread, so other threads hand
        // the refresh over to it.
        Dispatcher.UIThread.Post(Refresh, DispatcherPriority.Background);
    }

    /// <summary>
    /// Re-reads the work in hand and shows it in the banner, there and then.
    ///
    /// Called from the timer's tick, so the banner goes on telling the truth while a
    /// running operation goes unannounced, and from <see cref="Poke"/>, so it tells it
    /// as soon as one is announced.
    /// </summary>
    internal void Refresh()
    {
        // Cleared before reading, not after. A poke that arrives while the state is being read
        // then schedules another refresh rather than being swallowed by this one.
        Interlocked.Exchange(ref _poked, value: 0);

        var state = _read();
        Show(state.Lines);

        // Busy with no lines still keeps polling, so a line that appears later is picked up
        // without a poke.
        if (state.Busy || state.Lines.Count > 0)
        {
            // One timer is created and reused for as long as work keeps being seen.
            _timer ??= new DispatcherTimer(LookAgainEvery, DispatcherPriority.Background, (_, _) => Refresh());
            _timer.Start();
            return;
        }

        // Nothing is running any more, so there is nothing to look at again. Stopped
        // rather than left ticking, so a quiet app costs nothing.
        _timer?.Stop();
        // Dropped, so the next busy state creates a fresh timer.
        _timer = null;
    }

    private void Show(IReadOnlyList<BackgroundWorkLine> lines)
    {
        // Every value is reset, so nothing stale shows when the banner next becomes visible.
        if (lines.Count == 0)
        {
            IsVisible = false;
            Text = null;
            Detail = null;
            Summary = null;
            Fraction = 0;
            IsIndeterminate = false;
            return;
        }

        // The first line is the headline and carries a bar; the summary describes every
        // line in full rather than squeezed onto one line.
        var head = lines[0];

        Text = head.Text;
        Detail = head.Detail;
        // A null fraction means unknown progress. The bar turns live and Fraction falls back to 0.
        IsIndeterminate = head.Fraction is null;
        Fraction = head.Fraction ?? 0;
        // For example, "Copying" with detail "a.jpg" followed by "Describing" gives "Copying", "
        // a.jpg", "Describing" on three lines.
        Summary = string.Join(Environment.NewLine, lines.Select(
            line => line.Detail is { } detail ? line.Text + Environment.NewLine + "    " + detail : line.Text));
        IsVisible = true;
    }
}
