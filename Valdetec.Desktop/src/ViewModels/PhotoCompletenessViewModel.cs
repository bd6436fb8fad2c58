/*
 * Measures how many of a backup's photos and videos are saved in full, through an IPhotosProvider,
 * and turns the result into a headline, explanation, icon, counts and legends. LoadAsync starts
 * the measurement and LoadCoreAsync stores either Result or a Problem text. ShowFromICloud can
 * later lay a summary of items fetched from iCloud over the result, which takes those items off
 * the not-saved and not-in-backup counts. OfferICloudFetch installs the callback that the fetch
 * command runs, and the note shown beside it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Categories;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

public sealed partial class PhotoCompletenessViewModel : ViewModelBase
{
    /// <summary>
    /// Used only to word AsOfText; when null, the text leaves out the date.
    /// </summary>
    private DateTimeOffset? _backupDate;

    /// <summary>
    /// The measurement task that LoadAsync hands to every caller and Loading returns.
    /// </summary>
    private Task? _load;
    /// <summary>
    /// Set by OfferICloudFetch; while it is null, CanFetchFromICloud stays false and the command
    /// does nothing.
    /// </summary>
    private Func<Task>? _fetchFromICloud;
    private Func<string?>? _icloudNote;
    /// <summary>
    /// A plain field, so ShowFromICloud raises the change notifications for every property that
    /// reads it.
    /// </summary>
    private ICloudFillSummary? _fill;

    public PhotoCompletenessViewModel(DateTimeOffset? backupDate = null) => _backupDate = backupDate;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsVisible), nameof(HasResult), nameof(IsComplete), nameof(IsIncomplete), nameof(NeedsAttention), nameof(
        Headline), nameof(Explanation), nameof(HasExplanation), nameof(AsOfText), nameof(Symbol), nameof(AccessibleText), nameof(CanFetchFromICloud), nameof(ICloudNote), nameof(HasICloudNote), nameof(FromICloud), nameof(HasFromICloud), nameof(InBackupCount), nameof(NotSavedAnywhere), nameof(HasNotSavedAnywhere), nameof(StillNotInBackup), nameof(InBackupLegend), nameof(FromICloudLegend), nameof(NotSavedLegend))]
    public partial PhotoLibraryCompleteness? Result { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsVisible), nameof(Headline), nameof(Symbol), nameof(AccessibleText))]
    public partial bool IsMeasuring { get; set; }

    /// <summary>User-facing text when we could not read the library — never presented as a valid
    /// answer. <c>null</c> while measuring and when measured cleanly.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsVisible), nameof(NeedsAttention), nameof(Headline), nameof(Symbol), nameof(AccessibleText))]
    public partial string? Problem { get; set; }

    public bool CanFetchFromICloud => _fetchFromICloud != null && Result is { NotInBackup: > 0 };

    public string? ICloudNote => CanFetchFromICloud ? _icloudNote?.Invoke() : null;

    public bool HasICloudNote => ICloudNote != null;

    /// <summary>
    /// Never more than the items missing from the backup: a fill count of 12 against 8 missing
    /// gives 8, and a negative count gives 0.
    /// </summary>
    public long FromICloud => Result is { } result && _fill is { } fill
        ? Math.Clamp(fill.Count, 0L, result.NotInBackup)
        : 0L;

    public bool HasFromICloud => FromICloud > 0;

    public long InBackupCount => Result?.SavedInFull ?? 0L;

    /// <summary>
    /// With 5 not saved and 3 from iCloud this gives 2; it never drops below zero.
    /// </summary>
    public long NotSavedAnywhere => Result is { } result ? Math.Max(0L, result.NotSaved - FromICloud) : 0L;

    public bool HasNotSavedAnywhere => NotSavedAnywhere > 0;

    public long StillNotInBackup => Result is { } result ? Math.Max(0L, result.NotInBackup - FromICloud) : 0L;

    public string InBackupLegend => $"In this backup · {InBackupCount:N0}";

    public string FromICloudLegend => $"From iCloud · {FromICloud:N0}";

    public string NotSavedLegend => $"Not saved in full · {NotSavedAnywhere:N0}";

    public bool IsVisible => IsMeasuring || Problem != null || (Result != null && !Result.IsEmpty);

    public bool HasResult => Result is { IsEmpty: false };

    /// <summary>
    /// Once iCloud items count, completeness needs a non-empty library, nothing kept elsewhere and
    /// nothing left unsaved; otherwise it defers to the result, and no result means not complete.
    /// </summary>
    public bool IsComplete => HasFromICloud
        ? Result is { Total: > 0, KeptElsewhere: 0 } && NotSavedAnywhere == 0
        : Result?.IsComplete ?? false;

    public bool IsIncomplete => HasFromICloud ? NotSavedAnywhere > 0 : Result?.NotSaved > 0;

    public bool NeedsAttention => IsIncomplete || Problem != null;

    /// <summary>
    /// A result outranks a problem. With neither, the text depends on IsMeasuring.
    /// </summary>
    public string Headline => (Result, Problem) switch
    {
        (null, null) when !IsMeasuring => string.Empty,
        (null, null) => "Counting how many photos and videos are saved in full…",
        (null, var problem) => problem!,
        var (r, _) when !HasFromICloud => PhotoCompletenessText.Headline(r!),
        var (r, _) => ICloudFillText.Headline(r!, FromICloud),
    };

    /// <summary>
    /// The iCloud wording is used only when a summary is present and it counted at least one item.
    /// </summary>
    public string? Explanation => Result switch
    {
        null => null,
        var r when HasFromICloud && _fill is { } fill => ICloudFillText.Explanation(r, fill, FromICloud),
        var r => PhotoCompletenessText.Explanation(r),
    };

    public bool HasExplanation => Explanation != null;

    public string? AsOfText => HasResult
        ? _backupDate is { } backupDate
            ? $"Counted against the backup made {backupDate.ToLocalTime():g}. " +
              "Photos and videos added to the iPhone since then are not in it."
            : "Photos and videos added to the iPhone since this backup was made are not in it."
        : null;

    /// <summary>
    /// Complete wins; otherwise incomplete or a problem shows the error icon, and anything else,
    /// such as an empty library, shows the question mark.
    /// </summary>
    public Symbol Symbol => (IsComplete, IsIncomplete || Problem != null) switch
    {
        (true, _) => Symbol.CheckmarkCircle,
        (false, true) => Symbol.ErrorCircle,
        _ => Symbol.Question,
    };

    public string AccessibleText =>
        string.Join(" ", new[] { Headline, Explanation, AsOfText }.Where(part => !string.IsNullOrEmpty(part)));

    /// <summary>Resolves when the in-flight measurement finishes.</summary>
    internal Task Loading => _load ?? Task.CompletedTask;

    /// <summary>Measures the library once per view model; concurrent callers share the single
    /// in-flight run.</summary>
    internal Task LoadAsync(IPhotosProvider provider, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(provider);
        // A run still in flight, or one that produced a result, is reused. A finished run without
        // a result, after a failure or cancellation, is started again.
        if (_load is null || (_load.IsCompleted && Result is null))
        {
            _load = LoadCoreAsync(provider, cancellationToken);
        }
        return _load;
    }

    private async Task LoadCoreAsync(IPhotosProvider provider, CancellationToken cancellationToken)
    {
        // Clears the message from an earlier failed run before retrying.
        Problem = null;
        try
        {
            // Resumes on the captured context, so the property-change notifications are raised
            // there.
            Result = await provider.MeasureCompletenessAsync(cancellationToken).ConfigureAwait(true);
        } catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Problem = "The photo library in this backup could not be read.";
        } finally
        {
            // Runs on success, failure and cancellation alike.
            IsMeasuring = false;
        }
    }

    internal void ShowFromICloud(ICloudFillSummary fill)
    {
        _fill = fill;
        // Must name every property that reads _fill or depends on one that does, or bound views
        // will keep showing the old counts.
        foreach (var name in new[]
                 {
                     nameof(FromICloud), nameof(HasFromICloud), nameof(InBackupCount), nameof(NotSavedAnywhere),
                     nameof(HasNotSavedAnywhere), nameof(StillNotInBackup), nameof(InBackupLegend),
                     nameof(FromICloudLegend), nameof(NotSavedLegend), nameof(IsComplete), nameof(IsIncomplete),
                     nameof(NeedsAttention), nameof(Headline), nameof(Explanation), nameof(HasExplanation),
                     nameof(Symbol), nameof(AccessibleText), nameof(CanFetchFromICloud), nameof(ICloudNote),
                     nameof(HasICloudNote),
                 })
        {
            OnPropertyChanged(name);
        }
    }

    internal void OfferICloudFetch(Func<Task> fetch, Func<string?>? note = null)
    {
        // Replaces any earlier callback and note.
        _fetchFromICloud = fetch;
        _icloudNote = note;
        OnPropertyChanged(nameof(CanFetchFromICloud));
        // The note depends on the new callback, so its bindings are refreshed too.
        RefreshICloudNote();
    }

    /// <summary>Refreshes the notice shown beside the offer to fetch from iCloud; it is re-read
    /// rather than remembered.</summary>
    internal void RefreshICloudNote()
    {
        OnPropertyChanged(nameof(ICloudNote));
        OnPropertyChanged(nameof(HasICloudNote));
    }

    /// <summary>
    /// The toolkit generates FetchFromICloudCommand from this method; with no callback it completes
    /// at once.
    /// </summary>
    [RelayCommand]
    private Task FetchFromICloudAsync() => _fetchFromICloud?.Invoke() ?? Task.CompletedTask;
}
