namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// What a view model needs to put a dialog on the screen and hear what happened.
/// </summary>
public interface IDialogHost
{
    /// <summary>
    /// The result type comes from the dialog, so callers need no cast.
    /// </summary>
    Task<TResult> ShowAsync<TResult>(DialogViewModelBase<TResult> dialog);
}
