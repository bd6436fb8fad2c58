using Avalonia.Controls;

namespace Valdetec.Desktop.Views.Controls;
public partial class OperationTimelineControl : UserControl { public OperationTimelineControl() => InitializeComponent(); }
