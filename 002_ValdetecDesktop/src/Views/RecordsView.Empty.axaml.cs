using Avalonia.Controls;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

public sealed partial class RecordsView : UserControl
{
}
