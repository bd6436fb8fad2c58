/*
 * A card view whose layout lives in its markup, which the constructor loads.
 */
using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

public sealed partial class RestoreInterruptionCard : UserControl
{
    public RestoreInterruptionCard() => InitializeComponent();
}
