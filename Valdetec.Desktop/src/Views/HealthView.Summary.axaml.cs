using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

/// <summary>The Health page drawn from its view model: a status header with title and totals,
/// a row of links to each chart part, then the chart parts themselves.</summary>
public sealed partial class HealthView : UserControl
{
}
