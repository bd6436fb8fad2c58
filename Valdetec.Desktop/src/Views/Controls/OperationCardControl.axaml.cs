using Avalonia.Controls;
namespace Valdetec.Desktop.Views.Controls;
public partial class OperationCardControl : UserControl { public OperationCardControl() => InitializeComponent(); }
