using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Cloud;
using Valdetec.Core;
using Valdetec.Core.Activity;
using Valdetec.Core.Backups;
using Valdetec.Core.Catalog;
using Valdetec.Core.Devices;
using Valdetec.Desktop;
using Valdetec.Desktop.Services;
using FluentIcons.Common;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using ActivityKind = Valdetec.Core.Activity.ActivityKind;
using System.Globalization;
using System.Runtime.Versioning;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The Found page's icon for a space-usage bar, the ring's segment and the legend's dot.
/// It prefers the kind the walk gave the leaf, then the catalog entry's kind, and asks the
/// extension table only for entries that are neither folders, packages, links, volumes, shares nor devices.
/// </summary>
public static class SpaceIcons
{
    public static Symbol For(SpaceNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        // A kind from the walk wins over the catalog entry, even for a leaf the catalog calls a
        // folder.
        if (node.Kind is { } kind)
        {
            return For(kind);
        }

        // With neither a walk kind nor an entry kind there is nothing to go on, so the icon is a
        // question mark.
        if (node.Entry?.Kind is not { } catalogKind)
        {
            return Symbol.Question;
        }

        // Entry is non-null in the default arm because catalogKind came from it. Only the
        // remaining kinds go by the file name's extension.
        return catalogKind switch
        {
            NodeKind.Directory or NodeKind.SynthesizedDirectory => Symbol.Folder,
            NodeKind.Group => Symbol.Box,
            NodeKind.Symlink => Symbol.Link,
            NodeKind.DomainRoot => Symbol.HardDrive,
            NodeKind.Root => Symbol.Phone,
            _ => For(FileKinds.ForName(node.Entry!.Name)),
        };
    }

    /// <summary>The icon for one file kind, shared by the space-usage bars and the rings' legend.</summary>
    public static Symbol For(FileKind kind) => kind switch
    {
        FileKind.Photos => Symbol.Image,
        FileKind.Videos => Symbol.Video,
        FileKind.Audio => Symbol.MusicNote1,
        FileKind.Documents => Symbol.DocumentText,
        FileKind.Archives => Symbol.Archive,
        FileKind.Settings => Symbol.Settings,
        FileKind.Databases => Symbol.Code,
        _ => Symbol.Document,
    };
}

/// <summary>One line of a category's facts on the Found page.</summary>
public sealed record StatisticsFact(string Label, string Value);

/// <summary>One row of a category's ranked facts, with its bar drawn as a share of the largest.</summary>
public sealed record StatisticsRank(string Name, string CountText, double Share)
{
    /// <summary>The bar's filled length, which is never nothing so the smallest is still visible.</summary>
    public GridLength FilledWidth => new(Math.Clamp(Share, 0.004d, 1d), GridUnitType.Star);

    /// <summary>The rest of the bar, which Clamp keeps from going negative for the largest row.</summary>
    public GridLength RemainingWidth => new(Math.Clamp(1d - Share, 0d, 0.996d), GridUnitType.Star);
}

/// <summary>A category's headline, its problem, its facts and its ranked rows, which is all the Found page shows.</summary>
public sealed class StatisticsSectionViewModel
{
    public StatisticsSectionViewModel(ActivityKind kind, string? problem, IReadOnlyList<StatisticsFact> facts,
        string rankTitle, IReadOnlyList<StatisticsRank> ranked)
    {
        Kind = kind;
        Title = ActivityLooks.Title(kind);
        Icon = ActivityLooks.Icon(kind);
        Tint = ActivityLooks.Tint(kind);
        Problem = problem;
        Facts = facts;
        RankTitle = rankTitle;
        Ranked = ranked;
    }

    public ActivityKind Kind { get; }
    public string Title { get; }
    public Symbol Icon { get; }
    public CategoryTint Tint { get; }

    /// <summary>Why the category could not be counted; null when it was.</summary>
    public string? Problem { get; }
    public bool HasProblem => Problem is not null;

    public IReadOnlyList<StatisticsFact> Facts { get; }
    public bool HasFacts => Facts.Count > 0;

    public string RankTitle { get; }
    public IReadOnlyList<StatisticsRank> Ranked { get; }
    public bool HasRanked => Ranked.Count > 0;
}

/// <summary>
/// The Found page's counting of what the opened backup holds: every page that reads the record
/// feeds this one page, so counting belongs with the reading rather than with the page's drawing.
/// </summary>
public sealed partial class StatisticsPageViewModel : SessionPageViewModel, IDisposable
{
    public const string PageTitle = "Statistics";

    private readonly ActivityFeed _feed;
    private CancellationTokenSource? _count;
    private int _version;
    private bool _disposed;

    /// <summary>Each backed-up category's counts, on one page to work out.</summary>
    public AvaloniaList<StatisticsSectionViewModel> Sections { get; } = new();

    /// <summary>
    /// The title slot shows what the opened backup is read and counted from, so
    /// every page in the sidebar shows the same header while it works.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsReading))]
    public partial string ReadingText { get; private set; } = string.Empty;

    /// <summary>
    /// An empty text means nothing is being read, and setting ReadingText also notifies this
    /// property.
    /// </summary>
    public bool IsReading => ReadingText.Length > 0;

    /// <summary>
    /// Lets a caller wait for the count that last started, for a test; a page left alone
    /// does not need it.
    /// </summary>
    internal Task Completion { get; private set; } = Task.CompletedTask;

    public StatisticsPageViewModel(ActivityFeed feed)
    {
        ArgumentNullException.ThrowIfNull(feed);
        _feed = feed;
        _feed.Updated += OnFeedUpdated;
    }

    public static string Title => PageTitle;

    /// <summary>
    /// This returns at once without waiting for the count; tests await Completion instead.
    /// </summary>
    internal Task EnsureLoadedAsync()
    {
        _feed.Start();

        // This starts a count only when nothing is shown and no count is running. A finished count
        // always leaves four sections, so an empty list means none has finished yet, and
        // revisiting the page does not recount.
        if (Sections.Count == 0 && Completion.IsCompleted)
        {
            Refresh();
        }

        return Task.CompletedTask;
    }

    private void OnFeedUpdated(object? sender, EventArgs e) => Refresh();

    /// <summary>A fresh log supersedes the last count; one still running is abandoned rather than shown late.</summary>
    private void Refresh()
    {
        if (_disposed)
        {
            return;
        }

        // The superseded source is cancelled before it is disposed, so the old count sees
        // IsCancellationRequested and its catch swallows the cancellation.
        _count?.Cancel();
        _count?.Dispose();
        _count = new CancellationTokenSource();
        // The number goes up before the count starts, so each count compares only against itself,
        // and only the latest Refresh can fill Sections.
        var version = ++_version;
        Completion = CountAsync(version, _count.Token);
    }

    private async Task CountAsync(int version, CancellationToken cancellationToken)
    {
        // The log is read once, so the counting and the sections built from it both use the same
        // log, even if the feed updates during the await.
        var log = _feed.Log;
        ReadingText = _feed.ReadingText;
        // Only a cancellation from this count's own token is swallowed. Any other failure stays on
        // Completion for a caller that awaits it.
        try
        {
            // Counting runs off the UI thread; ConfigureAwait(true) resumes on the captured
            // scheduler so every Sections mutation stays on the UI thread.
            var counted = await Task.Run(() => ActivityStatistics.From(log), cancellationToken)
                .ConfigureAwait(true);
            // Cancelling the token only stops a count that has not started yet, so an older count
            // can still finish after a newer one begins. This version check drops its result, and
            // also drops it once the page is disposed.
            if (version != _version || _disposed)
            {
                return;
            }

            // Sections is rebuilt whole and always holds these four categories in this order,
            // including those that only carry a problem.
            Sections.Clear();
            Sections.AddRange(new[]
            {
                Messages(log, counted.Messages),
                Apps(log, counted.Apps),
                Calls(log, counted.Calls),
                Photos(log, counted.Photos),
            });
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }

    private static StatisticsSectionViewModel Messages(ActivityLog log, MessageStatistics messages)
    {
        // Any count above zero means the category is shown with its facts, whatever state the
        // source reports.
        var problem = Missing(log, ActivityKind.Message, messages.Total);
        if (problem is not null)
        {
            // A problem section carries no facts and no ranks, so HasFacts and HasRanked hide
            // those parts and only the reason shows.
            return new StatisticsSectionViewModel(ActivityKind.Message, problem, Array.Empty<StatisticsFact>(), string.Empty, Array.Empty<StatisticsRank>());
        }

        var facts = new List<StatisticsFact>
        {
            new("Messages", Count(messages.Sent + messages.Received)),
            new("Sent and received", $"{Count(messages.Sent)} sent · {Count(messages.Received)} received"),
            new("iMessage and text", Parts(
                (messages.IMessage, "iMessage", "iMessage"),
                (messages.Sms, "text message", "text messages"),
                (messages.Rcs, "RCS", "RCS"))),
            new("Conversations", Parts(
                (messages.OneToOneConversations, "with one person", "with one person"),
                (messages.GroupConversations, "group", "groups"))),
        };

        // This line appears only when there are group events to report.
        if (messages.Notices > 0)
        {
            facts.Add(new("Conversation events", $"{Count(messages.Notices)} (people joining, leaving or renaming a group)"));
        }

        // "N1" keeps one decimal in the user's culture, so an average of 12.345 shows as "12.3".
        facts.Add(new("A day on average", messages.AveragePerDay.ToString("N1", CultureInfo.CurrentCulture)));

        if (messages.BusiestDate is { } busiestDate)
        {
            facts.Add(new("Busiest day", $"{busiestDate.ToString("D", CultureInfo.CurrentCulture)}, with {Count(messages.BusiestDateCount)}"));
        }

        if (messages.BusiestWeekday is { } busiestDay)
        {
            facts.Add(new("Busiest day of the week", CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(busiestDay)));
        }

        if (messages.BusiestHour is { } busiestHour)
        {
            // Today's date only serves to format the hour. For example, 23 gives "11:00 PM to
            // 12:00 AM": the hour after runs into the next day, but "t" shows only the time.
            var from = DateTime.Today.AddHours(busiestHour);
            facts.Add(new("Busiest hour", $"{from.ToString("t", CultureInfo.CurrentCulture)} to {from.AddHours(1).ToString("t", CultureInfo.CurrentCulture)}"));
        }

        facts.Add(new("First and last", Span(messages.First, messages.Last)));

        return new StatisticsSectionViewModel(ActivityKind.Message, null, facts, "Most messages", Ranks(messages.TopConversations));
    }

    private static StatisticsSectionViewModel Apps(ActivityLog log, IReadOnlyList<AppMessageStatistics> apps)
    {
        // The apps count as missing only when every app's total is zero.
        var problem = Missing(log, ActivityKind.Messenger, apps.Sum(app => app.Total));
        if (problem is not null)
        {
            return new StatisticsSectionViewModel(ActivityKind.Messenger, problem, Array.Empty<StatisticsFact>(), string.Empty, Array.Empty<StatisticsRank>());
        }

        var facts = apps.Select(app => new StatisticsFact(
            app.Name,
            $"{Count(app.Total)} · {Count(app.Sent)} sent · {Count(app.Received)} received · {SizeFormat.Count(app.Conversations, "conversation")} · {Span(app.First, app.Last)}")).ToArray();

        return new StatisticsSectionViewModel(ActivityKind.Messenger, null, facts, string.Empty, Array.Empty<StatisticsRank>());
    }

    private static StatisticsSectionViewModel Calls(ActivityLog log, CallStatistics calls)
    {
        var problem = Missing(log, ActivityKind.Call, calls.Total);
        if (problem is not null)
        {
            return new StatisticsSectionViewModel(ActivityKind.Call, problem, Array.Empty<StatisticsFact>(), string.Empty, Array.Empty<StatisticsRank>());
        }

        var facts = new List<StatisticsFact>
        {
            new("Calls", Count(calls.Total)),
            new("Incoming and outgoing", $"{Count(calls.Incoming)} incoming · {Count(calls.Outgoing)} outgoing · {Count(calls.Missed)} missed"),
            new("Answered", Count(calls.Answered) + " connected"),
            new("Time on calls", calls.TotalSeconds > 0 ? SizeFormat.Duration(TimeSpan.FromSeconds(calls.TotalSeconds)) : "None recorded"),
            new("Longest call", calls.LongestSeconds > 0 ? ActivityLog.Duration(calls.LongestSeconds) : "None recorded"),
            new("Phone and FaceTime", Parts(
                (calls.Phone, "phone", "phone"),
                (calls.FaceTime, "FaceTime", "FaceTime"),
                (calls.OtherApps, "in another app", "in other apps"))),
            new("First and last", Span(calls.First, calls.Last)),
        };

        return new StatisticsSectionViewModel(ActivityKind.Call, null, facts, "Most calls", Ranks(calls.MostCalled));
    }

    private static StatisticsSectionViewModel Photos(ActivityLog log, PhotoStatistics photos)
    {
        var problem = Missing(log, ActivityKind.Photo, photos.Total);
        if (problem is not null)
        {
            return new StatisticsSectionViewModel(ActivityKind.Photo, problem, Array.Empty<StatisticsFact>(), string.Empty, Array.Empty<StatisticsRank>());
        }

        var facts = new[]
        {
            new StatisticsFact("Photos and videos", $"{SizeFormat.Count(photos.Photos, "photo")} · {SizeFormat.Count(photos.Videos, "video")}"),
            new StatisticsFact("Favorites", Count(photos.Favorites)),
            new StatisticsFact("Earliest and latest", Span(photos.Earliest, photos.Latest)),
            new StatisticsFact("Left out", "Hidden photos and Recently Deleted, as on the Photos page"),
        };

        return new StatisticsSectionViewModel(ActivityKind.Photo, null, facts, string.Empty, Array.Empty<StatisticsRank>());
    }

    /// <summary>The page's honesty about a category it could not count: its reason, or plainly that the backup has none.</summary>
    private static string? Missing(ActivityLog log, ActivityKind kind, long count)
    {
        if (count > 0)
        {
            return null;
        }

        // With nothing counted, a source still planned or being read reports that it is not done
        // yet. A damaged or unreadable source gives its own reason if it has one. A missing
        // status, or any other state, reads as the backup having none.
        var status = log.StatusOf(kind);
        return status?.State switch
        {
            ActivitySourceState.Waiting or ActivitySourceState.Reading => "Still being read.",
            ActivitySourceState.Failed => status.Problem ?? "This backup has none.",
            _ => "This backup has none.",
        };
    }

    private static string Count(long value) => SizeFormat.Count(value);

    /// <summary>Several counts that share one figure, joined into <c>2 SMS · 1 RCS</c>, or <c>None</c> when there are none.</summary>
    private static string Parts(params (long Count, string Singular, string Plural)[] parts)
    {
        var present = parts
            .Where(part => part.Count > 0)
            .Select(part => $"{Count(part.Count)} {(part.Count == 1 ? part.Singular : part.Plural)}")
            .ToArray();
        // If every part is zero, the result is "None" rather than an empty string.
        return present.Length > 0 ? string.Join(" · ", present) : "None";
    }

    /// <summary>The first day and the last, in the user's own format, on one line when they are the same day.</summary>
    private static string Span(DateTimeOffset? first, DateTimeOffset? last)
    {
        // If either end is missing, nothing is shown as a range.
        if (first is not { } from || last is not { } to)
        {
            return "None recorded";
        }

        // Dates are compared as calendar days in each value's own offset.
        return from.Date == to.Date
            ? from.ToString("d", CultureInfo.CurrentCulture)
            : $"{from.ToString("d", CultureInfo.CurrentCulture)} to {to.ToString("d", CultureInfo.CurrentCulture)}";
    }

    /// <summary>A ranked list with each row's bar a share of the largest, which the list already orders largest first.</summary>
    private static StatisticsRank[] Ranks(IReadOnlyList<ActivityRanked> ranked)
    {
        // The top row's count is the scale; at least 1 avoids dividing by zero when it is 0. For
        // example, counts 40 and 10 give shares 1.0 and 0.25.
        var most = ranked.Count > 0 ? Math.Max(1L, ranked[0].Count) : 1L;
        return ranked.Select(rank => new StatisticsRank(rank.Name, Count(rank.Count), (double)rank.Count / most)).ToArray();
    }

    public void Dispose()
    {
        // Dispose may be called more than once. Unsubscribing stops new refreshes, and the
        // _disposed check stops a running count from filling Sections afterwards.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _feed.Updated -= OnFeedUpdated;
        _count?.Cancel();
        _count?.Dispose();
        _count = null;
    }
}
