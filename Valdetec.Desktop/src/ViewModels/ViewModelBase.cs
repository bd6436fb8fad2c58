using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdetec.Desktop.ViewModels;

/// <summary>Base for the view models, giving them property change notification.</summary>
public abstract class ViewModelBase : ObservableObject
{
}
