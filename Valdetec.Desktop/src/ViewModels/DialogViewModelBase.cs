using System.ComponentModel;
using System.Threading.Tasks;
using Valdetec.Desktop.Controls;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Base for the content of a dialog (<see cref="Valdetec.Desktop.Controls.DialogHost"/>). The owner awaits
/// <see cref="Completion"/>: a successful close is fulfilled with the value given to <see cref="Close"/>, while
/// a dismissal is fulfilled with the type's default. Only the first outcome counts.
/// </summary>
public abstract class DialogViewModelBase<TResult> : ViewModelBase, IDismissableDialog
{
    /// <summary>
    /// Continuations run asynchronously, so an owner awaiting Completion never resumes inside the
    /// Close or Dismiss call that settles it.
    /// </summary>
    private readonly TaskCompletionSource<TResult> _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>The dialog title.</summary>
    public abstract string Title { get; }

    /// <summary>The dialog's outcome: the closed-with value, or the default for a dismissal.</summary>
    public Task<TResult> Completion => _completion.Task;

    /// <summary>Whether a result has been decided yet.</summary>
    public bool IsClosed => _completion.Task.IsCompleted;

    /// <summary>Whether the user may dismiss the dialog.</summary>
    public virtual bool CanDismiss => true;

    /// <summary>Whether the user may close the dialog.</summary>
    public virtual bool CanClose => CanDismiss;

    /// <summary>
    /// Closes the dialog with a successful outcome; does nothing once decided.
    /// </summary>
    public void Close(TResult result) => _completion.TrySetResult(result);

    /// <summary>
    /// Dismisses the dialog as such; does nothing once decided, or unless <see cref="CanDismiss"/> allows.
    /// </summary>
    public void Dismiss()
    {
        if (CanDismiss)
        {
            // A dismissal settles with TResult's default, so it cannot be told apart from Close
            // called with that same value.
            _completion.TrySetResult(default!);
        }
    }

    /// <summary> Settles the dialog the way the user asked to leave it. </summary>
    /// <remarks>
    /// Dismissing by default; dialogs whose leaving should settle a different outcome override this.
    /// </remarks>
    public virtual void RequestClose() => Dismiss();

    /// <summary>The host's chrome (Esc, the Close button) leaves the dialog the way the user asked to.</summary>
    void IDismissableDialog.RequestDismiss() => RequestClose();

    /// <inheritdoc />
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        base.OnPropertyChanged(e);
        // CanClose follows CanDismiss unless overridden, so bindings on CanClose must hear when
        // CanDismiss changes too.
        if (e.PropertyName == nameof(CanDismiss))
        {
            OnPropertyChanged(nameof(CanClose));
        }
    }
}
