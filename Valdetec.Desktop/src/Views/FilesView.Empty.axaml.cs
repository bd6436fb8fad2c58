using Valdetec.Desktop.ViewModels;

using Microsoft.Extensions.DependencyInjection;

using CommunityToolkit.Mvvm.Input;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace Valdetec.Desktop.Views;

public sealed partial class FilesView : UserControl
{
}
