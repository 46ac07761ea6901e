using CommunityToolkit.Mvvm.ComponentModel;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Common base for view models. <see cref="ObservableObject"/> already implements
/// <c>INotifyPropertyChanging</c>/<c>INotifyPropertyChanged</c>, which is what Avalonia's
/// bindings listen to.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
