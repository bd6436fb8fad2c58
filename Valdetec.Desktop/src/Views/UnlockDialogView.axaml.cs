using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;

namespace Valdetec.Desktop.Views;

public sealed partial class UnlockDialogView : UserControl
{
    public UnlockDialogView()
    {
        InitializeComponent();

        // Land the caret straight in the box so a user can start typing immediately.
        Loaded += (_, _) => PasswordBox?.Focus();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // An unshifted letter key that produces an uppercase character means Caps Lock is on.
        if (DataContext is ViewModels.UnlockDialogViewModel viewModel)
        {
            // Shifted letters are skipped because Shift alone already yields uppercase.
            var letter = !e.KeyModifiers.HasFlag(KeyModifiers.Shift)
                && e.Key is >= Key.A and <= Key.Z
                && (e.KeySymbol?.FirstOrDefault() is char ch && char.IsUpper(ch));

            // Assigned on every key press, so any non-qualifying key, including shifted letters
            // and digits, clears the warning.
            viewModel.CapsLockOn = letter;
        }

        base.OnKeyDown(e);
    }
}
