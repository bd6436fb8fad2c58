using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

/// <summary>
/// Полноэкранный пошаговый мастер восстановления бэкапа
/// </summary>
public sealed partial class RestoreWizardView : UserControl
{
}
