/*
 * The three restore wizard pages in declared order: choose, check, confirm.
 */
namespace Valdetec.Desktop.ViewModels;

public enum RestoreWizardPage
{
    Choose,
    Check,
    Confirm,
}
