using Avalonia.Controls;
using Valdetec.Desktop.ViewModels;
using Valdetec.Core.Records;

namespace Valdetec.Desktop.Views;

public sealed partial class RecordsView : UserControl
{
}
