/*
 * A three-page dialog (Choose, Check, Confirm) that collects a source backup, a target iPhone, a
 * mode (everything or ticked categories) and passwords, then closes with a RestoreWizardChoice or
 * with null. Next on the first page runs CheckAsync, which asks the workflow for a
 * RestorePlanPreview and sorts its checks into blockers, notes and passed rows. Changing the
 * source, the target or the mode sets Preview back to null, so CanStart goes false and Next and
 * Restore stay disabled until a new check has run. One CancellationTokenSource at a time is stored
 * in _checking, so a new check or Cancel can abort the running one. The final request carries the
 * typed confirmation; the preview's request carries an empty one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using Valdetec.Core.Categories;
using Valdetec.Core.Library;
using System.Security;
using Valdetec.Desktop.Services;
using Valdetec.Infrastructure.Library;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Put a backup back onto an iPhone. The first sheet may be shared by an iPhone's
/// menu and by the library: the source backup and target device are fixed then. The page layout and
/// the number of steps never change; only the contents of a page do.
/// </summary>
public sealed partial class RestoreWizardViewModel : DialogViewModelBase<RestoreWizardChoice>
{
    /// <summary>
    /// Used twice: PreviewAsync on the check page, and the request built for the caller to run
    /// after the dialog closes.
    /// </summary>
    private readonly IRestoreWorkflow _workflow;
    /// <summary>
    /// Looks up a saved password for an encrypted source. It is awaited only when the password box
    /// is empty.
    /// </summary>
    private readonly Func<RestoreSourceOption, Task<string?>> _rememberedPassword;
    /// <summary>
    /// The token source of the check that is running now, or null. The finally block of CheckAsync
    /// clears it only if it still holds its own source.
    /// </summary>
    private CancellationTokenSource? _checking;

    /// <summary>
    /// Targets and sources are copied into the wizard's own collections. The sources' IsFromTarget
    /// flags are set here, by mutating the caller's objects.
    /// </summary>
    public RestoreWizardViewModel(
        IRestoreWorkflow workflow,
        IReadOnlyList<RestoreSourceOption> sources,
        IReadOnlyList<RestoreTargetOption> targets,
        bool sourceIsFixed,
        bool targetIsFixed,
        Func<RestoreSourceOption, Task<string?>>? rememberedPassword = null)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(targets);

        _workflow = workflow;
        // A default that always answers null lets CheckAsync await the delegate without a null
        // check.
        _rememberedPassword = rememberedPassword is null ? _ => Task.FromResult<string?>(null) : rememberedPassword;

        SourceIsFixed = sourceIsFixed;
        TargetIsFixed = targetIsFixed;

        // Copied into an ObservableCollection. An empty list leaves SelectedTarget null, which
        // keeps CanCheck false.
        Targets = [.. targets];
        // Pre-pick the first iPhone offered.
        SelectedTarget = Targets.FirstOrDefault();
        // IsFromTarget is worked out once, against this pre-picked target, and is not worked out
        // again when the selection changes.
        var targetUdid = SelectedTarget?.Device.Udid;

        // A restore onto the iPhone a backup was taken from needs no typed name, but it is also
        // what Apple describes as replacing that iPhone with itself. Say so per backup.
        foreach (var source in sources)
            source.IsFromTarget = targetUdid is not null
                && string.Equals(source.DeviceUdid, targetUdid, StringComparison.OrdinalIgnoreCase);

        // The backups of the opened iPhone first, then the most recent. ORDER BY guarantees neither.
        Sources = [.. sources
            .OrderByDescending(source => source.IsFromTarget)
            .ThenByDescending(source => source.Date)];

        // Never preselect a backup that did not finish — it cannot be restored at all.
        SelectedSource = Sources.FirstOrDefault(source => source.IsComplete) ?? Sources.FirstOrDefault();

        // Built once from the policy's offered categories. Each option starts unticked and without
        // a size, and gets its SizeText only after a check.
        List<RestoreCategoryOption> categories = [];
        categories.AddRange(SelectiveRestorePolicy.Offered.Select(category => new RestoreCategoryOption(category)));
        Categories = categories.AsReadOnly();

        // A changed tick changes what restores and enables/disables Next on the first page.
        foreach (var category in Categories)
            category.PropertyChanged += (_, _) => RefreshChoice();
    }

    /// <summary>
    /// The dialog's fixed window title, whatever page is shown.
    /// </summary>
    public override string Title => "Restore to iPhone";

    /// <summary>
    /// While a check is running the dialog cannot be dismissed. Cancel is still available to abort
    /// the check.
    /// </summary>
    public override bool CanDismiss => !IsChecking;

    // Nothing is transferred until the confirm page's own button is pressed, so closing the
    // window can never reach the iPhone. Cancel therefore needs no separate state check.
    public override bool CanClose => true;

    /// <summary>
    /// Routed through Cancel, so a close request also cancels any check that is still running
    /// before the dialog closes with null.
    /// </summary>
    public override void RequestClose() => Cancel();

    // ---- Page ---------------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChoosePage), nameof(IsCheckPage), nameof(IsConfirmPage), nameof(StepText))]
    public partial RestoreWizardPage Page { get; set; } = RestoreWizardPage.Choose;

    /// <summary>
    /// Three flags the view binds to, one page each. The Page property raises change notifications
    /// for all three.
    /// </summary>
    public bool IsChoosePage => Page == RestoreWizardPage.Choose;
    public bool IsCheckPage => Page == RestoreWizardPage.Check;
    public bool IsConfirmPage => Page == RestoreWizardPage.Confirm;

    /// <summary>
    /// Anything other than Choose or Check shows as step 3.
    /// </summary>
    public string StepText => Page switch
    {
        RestoreWizardPage.Choose => "Step 1 of 3 · Choose",
        RestoreWizardPage.Check => "Step 2 of 3 · Check",
        _ => "Step 3 of 3 · Confirm",
    };

    /// <summary>
    /// Static introduction text for the first page. It does not depend on any selection.
    /// </summary>
    public static string Lead
        => "Put a backup back onto an iPhone — everything, or only the categories you choose. Valdetec first makes a safety backup of that iPhone, so there is always a way back.";

    // ---- Step 1: choose -----------------------------------------------------

    public ObservableCollection<RestoreSourceOption> Sources { get; }

    /// <summary>
    /// Taken from the constructor and never changed; the view hides the source list when it is
    /// true.
    /// </summary>
    public bool SourceIsFixed { get; }
    public bool ShowSourceList => !SourceIsFixed;
    /// <summary>
    /// Sources is filled only in the constructor, so this value never changes after construction.
    /// </summary>
    public bool HasNoSources => Sources.Count == 0;

    /// <summary>
    /// Also re-evaluates Next, because CanCheck needs a complete source.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SourceProblem))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    public partial RestoreSourceOption? SelectedSource { get; set; }

    /// <summary>
    /// Runs after every new selection, including the one made in the constructor.
    /// </summary>
    partial void OnSelectedSourceChanged(RestoreSourceOption? value)
    {
        // Do not carry a source password from one backup into the check of another.
        SourcePassword = string.Empty;
        // Without this reset, the remembered-password wording would still show for a backup whose
        // password was never looked up.
        UsingRememberedPassword = false;

        // Any result so far belongs to the previous backup.
        Preview = null;
        // CanReuseSourcePassword depends on the new source's IsEncrypted flag.
        OnPropertyChanged(nameof(CanReuseSourcePassword));
    }

    /// <summary>
    /// Non-null only for a selected source that is incomplete. Null when nothing is selected.
    /// </summary>
    public string? SourceProblem
        => SelectedSource is { IsComplete: false }
            ? "This backup did not finish, so it cannot be restored. Choose a complete one."
            : null;

    /// <summary>
    /// Filled once in the constructor. TargetIsFixed comes from the caller, so a fixed target is
    /// shown without a list.
    /// </summary>
    public ObservableCollection<RestoreTargetOption> Targets { get; }
    public bool TargetIsFixed { get; }
    /// <summary>
    /// A list with no entries is hidden even when the target is not fixed; HasNoTargets covers that
    /// case instead.
    /// </summary>
    public bool ShowTargetList => !TargetIsFixed && Targets.Count > 0;
    public bool HasNoTargets => Targets.Count == 0;

    /// <summary>
    /// Notifies Next, because CanCheck needs a selected target.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    public partial RestoreTargetOption? SelectedTarget { get; set; }

    /// <summary>
    /// A preview is tied to one target, so it is dropped here. The label and the name fall back to
    /// SelectedTarget until a new preview arrives.
    /// </summary>
    partial void OnSelectedTargetChanged(RestoreTargetOption? value)
    {
        // Setting Preview to null also makes CanStart false and disables Next on the check page
        // and Restore.
        Preview = null;
        OnPropertyChanged(nameof(TargetPasswordLabel));
        OnPropertyChanged(nameof(TargetName));
    }

    // ---- Step 1, what to restore: Everything or selected categories only ----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSelectedCategories))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    public partial bool IsEverything { get; set; } = true;

    /// <summary>
    /// Switching between everything and categories changes the request, so any earlier preview no
    /// longer applies.
    /// </summary>
    partial void OnIsEverythingChanged(bool value)
    {
        Preview = null;
    }

    /// <summary>
    /// The inverse of IsEverything, so two radio buttons can bind to opposite sides of one field.
    /// The setter writes through, and IsEverything raises the notification for this property.
    /// </summary>
    public bool IsSelectedCategories
    {
        get => !IsEverything;
        set => IsEverything = !value;
    }

    public IReadOnlyList<RestoreCategoryOption> Categories { get; }

    /// <summary>
    /// The categories the policy leaves out of a selective restore, listed for the user.
    /// </summary>
    public static IReadOnlyList<UnofferedRestoreCategory> NotOffered => SelectiveRestorePolicy.NotOffered;

    public static string EverythingText
        => "Everything on the iPhone — messages, contacts, photos, notes, app data and settings — "
           + "is replaced with what is in the backup. Anything added to the iPhone since the backup "
           + "was made won't appear afterwards. The safety backup Valdetec makes first is how to "
           + "get it back.";

    public static string SelectedText
        => "Only the categories you tick are replaced with the backup's. Everything else on the "
           + "iPhone is not sent and is not touched.";

    /// <summary>
    /// For Everything this is an empty set, because RestoreMode alone tells the pipeline the scope.
    /// Otherwise it holds the ticked categories, for example {Messages, Music}.
    /// </summary>
    private IReadOnlySet<CategoryId> ChosenCategories
        => IsEverything
            ? new HashSet<CategoryId>()
            : Categories.Where(option => option.IsSelected).Select(option => option.Category).ToHashSet();

    /// <summary>
    /// Next on the first page needs all three: a complete source, a target, and either Everything
    /// or at least one ticked category. Example: Selected categories with nothing ticked gives
    /// false.
    /// </summary>
    private bool CanCheck
    {
        get
        {
            // Read into a local so the property is read only once for the pattern test.
            var selectedSource = SelectedSource;
            return selectedSource is { IsComplete: true }
                && SelectedTarget is not null
                && (IsEverything || Categories.Any(option => option.IsSelected));
        }
    }

    /// <summary>A tick changed: Next has to be judged again.</summary>
    private void RefreshChoice() => NextCommand.NotifyCanExecuteChanged();

    // True while a check is running; Cancel aborts it.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDismiss))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    [NotifyCanExecuteChangedFor(nameof(RecheckCommand))]
    [NotifyCanExecuteChangedFor(nameof(BackCommand))]
    public partial bool IsChecking { get; set; }

    // ---- Step 2: check ------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStart))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    [NotifyCanExecuteChangedFor(nameof(RestoreCommand))]
    public partial RestorePlanPreview? Preview { get; set; }

    /// <summary>
    /// These three lists are rebuilt from preview.Checks on every ApplyPreview.
    /// </summary>
    public ObservableCollection<RestoreCheckRow> Blockers { get; } = new();
    public ObservableCollection<RestoreCheckRow> Notes { get; } = new();
    public ObservableCollection<RestoreCheckRow> Passed { get; } = new();

    /// <summary>
    /// Both are raised by hand at the end of ApplyPreview, because plain collection changes do not
    /// notify these properties.
    /// </summary>
    public bool HasBlockers => Blockers.Count > 0;
    public bool HasNotes => Notes.Count > 0;

    /// <summary>
    /// False while there is no preview. It is the gate for Next on the check page and one of the
    /// conditions for Restore.
    /// </summary>
    public bool CanStart => Preview?.CanStart == true;

    public static string CheckingText
        => "Checking the backup, the iPhone and this PC. Nothing is written anywhere yet. Checking an "
           + "encrypted backup's password takes a few seconds on purpose.";

    // ---- Passwords ----------------------------------------------------------
    //
    // Held as strings until the request is built.

    [ObservableProperty]
    public partial string SourcePassword { get; set; } = string.Empty;

    /// <summary>
    /// Set by ApplyPreview when a check reports the source password as missing or wrong.
    /// </summary>
    [ObservableProperty]
    public partial bool NeedsSourcePassword { get; set; }

    /// <summary>SourcePassword was filled in from the keychain, not typed this time.</summary>
    [ObservableProperty]
    public partial bool UsingRememberedPassword { get; set; }

    /// <summary>
    /// Used only when TargetPasswordSameAsSource is false. An empty string is sent as empty memory.
    /// </summary>
    [ObservableProperty]
    public partial string TargetPassword { get; set; } = string.Empty;

    /// <summary>
    /// True when the preview says the target will encrypt its backups, so the view asks for the
    /// iPhone's password.
    /// </summary>
    [ObservableProperty]
    public partial bool NeedsTargetPassword { get; set; }

    /// <summary>
    /// The iPhone's encryption password is the backup's: a restore onto the iPhone's own latest
    /// identity, which keeps its encryption. Then one password serves both sides.
    /// </summary>
    [ObservableProperty]
    public partial bool TargetPasswordSameAsSource { get; set; }

    /// <summary>
    /// Reusing the source password only makes sense when the chosen backup has one.
    /// </summary>
    public bool CanReuseSourcePassword => SelectedSource?.IsEncrypted == true;

    /// <summary>
    /// Uses the selected device's name and falls back to a generic label when nothing is selected.
    /// </summary>
    public string TargetPasswordLabel
        => SelectedTarget is null ? "The iPhone's backup password" : SelectedTarget.Name + "'s backup password";

    /// <summary>
    /// Holds the message of a check that failed with an I/O, data, state, access or lookup error.
    /// It is set back to null when each check starts.
    /// </summary>
    [ObservableProperty]
    public partial string? CheckProblem { get; set; }

    // ---- Step 3: confirm ----------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConfirmationMatches))]
    [NotifyCanExecuteChangedFor(nameof(RestoreCommand))]
    public partial string ConfirmationText { get; set; } = string.Empty;

    /// <summary>
    /// Rebuilt by BuildSteps each time the user moves from the check page to the confirm page.
    /// </summary>
    public ObservableCollection<RestoreStepRow> Steps { get; } = new();

    /// <summary>
    /// False until a preview with a target exists. The typed text is compared with the name the
    /// iPhone reported, not with the name of the selected row.
    /// </summary>
    public bool ConfirmationMatches
    {
        get
        {
            // Preview.Target is read once so the null test and the match use the same object.
            var target = Preview?.Target;
            return target is not null
                && SelectiveRestorePolicy.ConfirmationMatches(ConfirmationText, target.Name);
        }
    }

    // The name the iPhone answered with — identical to what the confirmation must match.
    public string TargetName => Preview?.Target?.Name ?? SelectedTarget?.Name ?? "the iPhone";

    /// <summary>
    /// These three derived strings follow TargetName, so ApplyPreview raises them again whenever
    /// the preview changes.
    /// </summary>
    public string ConfirmPrompt => "Type " + TargetName + " to confirm";
    public string RestoreButtonText => "Restore " + TargetName;
    public string ConfirmHeadline => "Restore " + TargetName + "?";

    /// <summary>
    /// Empty until a preview exists. A missing iOS version reads "unknown".
    /// </summary>
    public string FromLine
        => Preview is { } preview
            ? $"{preview.Source.DeviceName}'s backup of {SizeFormat.DateTime(preview.Source.Date)} "
              + $"· {SizeFormat.Bytes(preview.Source.Bytes)} "
              + $"· iOS {preview.Source.ProductVersion ?? "unknown"}"
            : string.Empty;

    /// <summary>
    /// The free-space part is left out when the preview did not report FreeBytes.
    /// </summary>
    public string ToLine
        => Preview?.Target is { } target
            ? target.Name + " · iOS " + (target.OsVersion ?? "unknown")
              + (target.FreeBytes is { } free ? " · " + SizeFormat.Bytes(free) + " free" : string.Empty)
            : string.Empty;

    /// <summary>
    /// Depends on IsEverything, which does not notify this property, so OnConfirmPageShown raises
    /// it again.
    /// </summary>
    public string WhatLine
        => Preview is { } preview
            ? (IsEverything
                    ? "Everything in the backup"
                    : CategoryNames(ChosenCategories) + " only")
                + " (" + SizeFormat.Bytes(preview.BytesToSend) + ")"
            : string.Empty;

    /// <summary>
    /// Builds the wording for Everything or for the chosen categories. Only the Everything wording
    /// adds the identity sentence below.
    /// </summary>
    public string ChangeText
        => IsEverything
            ? $"Everything on {TargetName} (messages, contacts, photos, notes, app data and settings) "
              + $"becomes what is in this backup of {SizeFormat.DateTime(Preview?.Source.Date)}. "
              + $"Anything added to {TargetName} since then will no longer appear in its apps. "
              + $"The safety backup in step 1 is how to get it back.{TakesOnSourceIdentity}"
            : $"{CategoryNames(ChosenCategories)} on {TargetName} become exactly what is in this "
              + $"backup. Everything else on {TargetName} is not sent and is not touched.";

    /// <summary>
    /// Non-empty only when both sides are known, the source has a UDID, and it differs from the
    /// target's, compared without case. For example, restoring one iPhone's backup onto a different
    /// iPhone.
    /// </summary>
    private string TakesOnSourceIdentity
        => Preview is { Source: { } source, Target: { } target }
            && source.DeviceUdid is { } sourceUdid
            && !string.Equals(sourceUdid, target.Udid, StringComparison.OrdinalIgnoreCase)
            ? $" {target.Name} also takes on {source.DeviceName}'s name and settings."
            : string.Empty;

    /// <summary>
    /// The wording changes with the mode because the safety backup's password is needed for
    /// different reasons: going back for Everything, reading the file list for selected categories.
    /// </summary>
    public string TargetPasswordReason
        => IsEverything
            ? "This iPhone encrypts its backups, so the safety backup Valdetec makes first is locked with "
              + "this password. You need it to go back. It is checked right after the safety backup, before "
              + "anything is sent."
            : "This iPhone encrypts its backups. Valdetec reads the file list of the safety backup it makes "
              + "first, to prove restoring only these categories cannot leave mismatched database files "
              + "behind — and that list is encrypted with this password. It is checked after the safety "
              + "backup, before anything is sent.";

    // "About" on purpose: the duration is an estimate from measured link speed.
    public string TotalText
        => Preview is { } preview
            ? "In total about "
              + SizeFormat.Duration(Round(preview.Duration.Total))
              + " — an estimate from Valdetec's measured transfer speed; the iPhone sets the real "
              + "pace. Valdetec keeps this PC awake until it finishes."
            : string.Empty;

    /// <summary>
    /// Empty until a preview names the safety backup folder.
    /// </summary>
    public string SafetyFolderText => Preview?.SafetyBackupFolder ?? string.Empty;

    /// <summary>
    /// Static hint text shown on the confirm page next to the confirmation box.
    /// </summary>
    public static string ConfirmHint
        => "Type the name exactly as shown. A straight apostrophe is fine for the curly one iOS uses.";

    // ---- Navigation ---------------------------------------------------------

    private bool CanGoNext
        => !IsChecking && Page switch
        {
            RestoreWizardPage.Choose => CanCheck,
            RestoreWizardPage.Check => CanStart,
            _ => false,
        };

    /// <summary>
    /// From Choose, the page switches to Check before the check is awaited, so the check page is
    /// already showing while IsChecking is true.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task NextAsync()
    {
        // On the first page, Next only moves on and starts the check.
        if (Page == RestoreWizardPage.Choose)
        {
            // Page is set before CheckAsync, so a check that fails or is cancelled leaves the user
            // on the check page.
            Page = RestoreWizardPage.Check;
            // IsChecking disables Next and Back until this returns.
            await CheckAsync().ConfigureAwait(true);
            return;
        }

        // CanStart is tested again because the preview may have changed since the command's state
        // was last read.
        if (Page == RestoreWizardPage.Check && CanStart)
        {
            // The steps are built before the page change, so the confirm page opens with its list
            // already filled.
            BuildSteps();
            // The confirmation box starts empty here, because Back always clears it.
            Page = RestoreWizardPage.Confirm;
            // The change text and the what line depend on IsEverything, which does not notify
            // them, so they are raised here.
            OnConfirmPageShown();
        }
    }

    /// <summary>
    /// Disabled on the first page and while a check is running.
    /// </summary>
    private bool CanGoBack => !IsChecking && Page != RestoreWizardPage.Choose;

    /// <summary>
    /// Back moves exactly one page and keeps Preview, so returning from Confirm to Check shows the
    /// same results without a new check.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back()
    {
        // The confirmation is never carried back through and present again.
        ConfirmationText = string.Empty;
        // Confirm goes to Check; Check goes to Choose.
        Page = Page == RestoreWizardPage.Confirm ? RestoreWizardPage.Check : RestoreWizardPage.Choose;
    }

    /// <summary>
    /// Available only on the check page once the previous check has finished.
    /// </summary>
    private bool CanRecheck => !IsChecking && Page == RestoreWizardPage.Check;

    /// <summary>
    /// Runs the same check again with the current choices and passwords.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRecheck))]
    private Task RecheckAsync() => CheckAsync();

    /// <summary>
    /// All three conditions must hold: on the confirm page, a preview that can start, and a typed
    /// name that matches.
    /// </summary>
    private bool CanRestore
        => Page == RestoreWizardPage.Confirm && CanStart && ConfirmationMatches;

    /// <summary>
    /// The only command that closes the dialog with a choice; the restore itself runs after the
    /// dialog closes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRestore))]
    private void Restore()
    {
        // CanRestore is tested again inside the command, in case the command is invoked while its
        // state is out of date.
        if (!CanRestore || Preview?.Target is null || SelectedSource is not { } source || SelectedTarget is null)
            return;

        // The preview and the source row go along with the request, so the caller can name the
        // target and the source in its messages.
        Close(new RestoreWizardChoice(BuildRequest(ConfirmationText), Preview, source));
    }

    /// <summary>
    /// Always allowed, even during a check; that is how a running check is aborted.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        // Cancels the token of a running check. Its OperationCanceledException is caught in
        // CheckAsync.
        _checking?.Cancel();
        // Null tells the caller the user cancelled.
        Close(null);
    }

    /// <summary>
    /// Does nothing without a source and a target. It can also be called directly, bypassing Next's
    /// CanExecute.
    /// </summary>
    internal async Task CheckAsync()
    {
        if (SelectedSource is not { } source || SelectedTarget is null)
            return;

        // A second Check replaces the first and cancels it.
        _checking?.Cancel();
        // Disposed when the method ends, after the finally block has released _checking.
        using var checking = new CancellationTokenSource();
        // IsChecking is set inside the try, so the finally block always clears it.
        try
        {
            // Stored before any await, so Cancel can reach this check while the password lookup or
            // the preview is still pending.
            _checking = checking;
            IsChecking = true;
            // Clears the previous error so a new run starts without it.
            CheckProblem = null;

            // The saved password is looked up only for an encrypted source whose password box is
            // empty. A typed password is never replaced, and an empty saved one is ignored.
            if (source.IsEncrypted && SourcePassword.Length == 0
                && await _rememberedPassword(source).ConfigureAwait(true) is { Length: > 0 } remembered)
            {
                // Written into SourcePassword, so BuildRequest sends it like a typed one.
                SourcePassword = remembered;
                UsingRememberedPassword = true;
            }

            // An empty confirmation is passed because this is only the preview; the typed name is
            // sent only by Restore.
            var preview = await _workflow.PreviewAsync(BuildRequest(string.Empty), checking.Token).ConfigureAwait(true);
            // Reached only when the preview completed; the preview is applied only here.
            ApplyPreview(preview);
        }
        catch (OperationCanceledException)
        {
            // A cancelled check keeps Preview and CheckProblem as they were, apart from
            // CheckProblem being cleared at the start.
            return;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
                                           or InvalidOperationException or UnauthorizedAccessException
                                           or KeyNotFoundException)
        {
            // Only the listed exception types are turned into a message; any other exception
            // leaves this method.
            Preview = null;
            // Shows the exception message on the check page; Recheck can run the check again.
            CheckProblem = "The checks could not finish: " + exception.Message;
        }
        finally
        {
            // A newer check may already have replaced _checking, and only the current owner clears
            // it.
            if (ReferenceEquals(_checking, checking))
                _checking = null;

            // Cleared in every outcome, which enables Next, Back and Recheck again.
            IsChecking = false;
        }
    }

    /// <summary>
    /// Also internal, so a preview can be set without calling the workflow.
    /// </summary>
    internal void ApplyPreview(RestorePlanPreview preview)
    {
        // Setting Preview raises CanStart and re-evaluates Next and Restore.
        Preview = preview;

        // Emptied first, so rows from an earlier check never mix with this one.
        Blockers.Clear();
        Notes.Clear();
        Passed.Clear();

        // Each check goes into exactly one list, chosen by its severity. Severities other than the
        // two named cases go to Passed.
        foreach (var check in preview.Checks)
        {
            var row = new RestoreCheckRow(check);
            switch (check.Severity)
            {
                case RestoreCheckSeverity.Blocker:
                    Blockers.Add(row);
                    break;
                case RestoreCheckSeverity.Note:
                    Notes.Add(row);
                    break;
                default:
                    Passed.Add(row);
                    break;
            }
        }

        // Matched on the check's code, not on its text: a missing or a wrong source password both
        // show the box.
        NeedsSourcePassword = preview.Checks.Any(check =>
            check.Code is "source_password_missing" or "source_password_wrong");

        // A wrong remembered password sends the user to the box with its own wording; a
        // remembered one that worked was never wrong and has nothing to say.
        if (NeedsSourcePassword)
            UsingRememberedPassword = false;

        // Asks for the iPhone's password only when the preview says its backups will be encrypted.
        NeedsTargetPassword = preview.Target?.WillEncrypt == true;

        // Each category's size belongs to this backup and target, so it cannot be in the list
        // before the check has read the backup.
        foreach (var option in Categories)
        {
            // Uses the first entry for the category. A category missing from the preview gets no
            // size text.
            var entry = preview.CategorySizes.FirstOrDefault(entry => entry.Category == option.Category);
            // Example: 1,200 files of 3 GB gives the file count, then the size, then "in this
            // backup", joined with " · ".
            option.SizeText = entry is null
                ? null
                : SizeFormat.Count(entry.Files, "file") + " · " + SizeFormat.Bytes(entry.Bytes) + " in this backup";
        }

        // These properties are all computed from the preview or from the lists and have no
        // generated notification, so each is raised here by hand.
        OnPropertyChanged(nameof(HasBlockers));
        OnPropertyChanged(nameof(HasNotes));
        OnPropertyChanged(nameof(CanReuseSourcePassword));
        OnPropertyChanged(nameof(TargetPasswordLabel));
        OnPropertyChanged(nameof(TargetName));
        OnPropertyChanged(nameof(FromLine));
        OnPropertyChanged(nameof(ToLine));
        OnPropertyChanged(nameof(WhatLine));
        OnPropertyChanged(nameof(ChangeText));
        OnPropertyChanged(nameof(TargetPasswordReason));
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(SafetyFolderText));
        OnPropertyChanged(nameof(ConfirmPrompt));
        OnPropertyChanged(nameof(RestoreButtonText));
        OnPropertyChanged(nameof(ConfirmHeadline));
        OnPropertyChanged(nameof(ConfirmationMatches));
    }

    /// <summary>
    /// Assumes a selected source and target. Every caller checks both before calling.
    /// </summary>
    private RestoreRequest BuildRequest(string confirmation)
    {
        // The null-forgiving operator rests on the guards in CheckAsync and Restore.
        var source = SelectedSource!;
        // With the shared option set, the source password is sent for the target as well, and the
        // target box is ignored.
        var targetPassword = TargetPasswordSameAsSource ? SourcePassword : TargetPassword;
        // A source password is sent only for an encrypted source. An empty target password is sent
        // as empty memory.
        return new RestoreRequest(
            source.Ref,
            SelectedTarget!.Device.Serial,
            IsEverything ? RestoreMode.Everything : RestoreMode.SelectedCategories,
            ChosenCategories,
            source.IsEncrypted ? SourcePassword.AsMemory() : ReadOnlyMemory<char>.Empty,
            targetPassword.Length > 0 ? targetPassword.AsMemory() : ReadOnlyMemory<char>.Empty,
            confirmation);
    }

    /// <summary>
    /// Fills the five numbered steps from the preview's duration estimates; with no preview the
    /// list stays empty.
    /// </summary>
    private void BuildSteps()
    {
        Steps.Clear();
        // Returns with the list empty, having been cleared above.
        if (Preview is not { } preview)
            return;

        // Each phase's estimate comes from this duration and is rounded up by Duration before it
        // is shown.
        var d = preview.Duration;
        var name = TargetName;
        // The encryption sentence is added to step 1 only when the target will encrypt its
        // backups.
        var encrypted = preview.Target?.WillEncrypt == true
            ? " It is encrypted with " + name + "'s backup password; you need that password to restore it."
            : string.Empty;

        // Step 1 names the folder the safety backup goes into.
        Steps.Add(new RestoreStepRow(1,
            $"A safety backup of {name} (about {Duration(d.SafetyBackup)}), checked file by file. "
            + $"This is your way back; it goes in {preview.SafetyBackupFolder}.{encrypted}"));
        // Step 2 says the backup's own folder is only read.
        Steps.Add(new RestoreStepRow(2,
            $"Preparing the restore set from the backup (about {Duration(d.Preparing)}). "
            + "The backup's own folder is only read."));
        // Step 3 warns that the transfer cannot be stopped once it starts.
        Steps.Add(new RestoreStepRow(3,
            $"Sending {SizeFormat.Bytes(preview.BytesToSend)} to {name} (about {Duration(d.Sending)}). "
            + $"From this point it cannot be stopped — keep {name} connected and unlocked."));
        // Step 4's time range is fixed text, not taken from the preview.
        Steps.Add(new RestoreStepRow(4,
            name + " restarts by itself and shows the Apple logo and a progress bar — usually 5–15 minutes. "
            + "Valdetec waits for it."));
        // Step 5 uses the verification estimate and asks the user to leave the iPhone alone.
        Steps.Add(new RestoreStepRow(5,
            $"A verification backup (about {Duration(d.Verifying)}) proves the restore landed. "
            + $"Until then, avoid changing anything on {name}."));
    }

    /// <summary>
    /// ChangeText and WhatLine read IsEverything, which does not notify them, so they are raised
    /// again each time this page opens.
    /// </summary>
    private void OnConfirmPageShown()
    {
        OnPropertyChanged(nameof(ChangeText));
        OnPropertyChanged(nameof(WhatLine));
    }

    /// <summary>
    /// Rounds the estimate before formatting: 30 seconds becomes 1 minute, 12.2 minutes becomes 13,
    /// and 61 minutes becomes 65, because past an hour it rounds up to the next 5 minutes.
    /// </summary>
    private static string Duration(TimeSpan value) => SizeFormat.Duration(Round(value));

    /// <summary>Round up to a whole minute, and past an hour to the next five minutes ("about").</summary>
    private static TimeSpan Round(TimeSpan value)
        => value < TimeSpan.FromMinutes(1)
            ? TimeSpan.FromMinutes(1)
            : TimeSpan.FromMinutes(value.TotalMinutes < 60
                ? Math.Ceiling(value.TotalMinutes)
                : Math.Ceiling(value.TotalMinutes / 5) * 5);

    /// <summary>"Messages and Music" — a sentence, not a `CategoryId` list (Guardrail 10).</summary>
    private static string CategoryNames(IReadOnlySet<CategoryId> categories)
    {
        // Order() sorts the categories by their enum order, so the same ticks always read the same
        // way.
        var names = categories.Order()
            .Select(SelectiveRestorePolicy.Title).ToArray();
        // Three names read "A, B and C", two read "A and B", and an empty set reads "No
        // categories".
        return names.Length switch
        {
            0 => "No categories",
            1 => names[0],
            _ => string.Join(", ", names[..^1]) + " and " + names[^1],
        };
    }
}
