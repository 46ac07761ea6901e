using System;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Navigation;

/// <summary>
/// Screen-switching surface. The shell view-model owns the current screen; screens
/// ask here rather than constructing each other, which keeps them unaware of
/// navigation topology.
/// </summary>
public interface INavigationService
{
    /// <summary>The screen currently shown.</summary>
    ViewModelBase Current { get; }

    /// <summary>Raised after <see cref="Current"/> changes.</summary>
    event EventHandler? CurrentChanged;

    /// <summary>True when there is an earlier screen to return to.</summary>
    bool CanGoBack { get; }

    /// <summary>
    /// Generic form. The constraint limits targets to ViewModelBase subclasses at compile time.
    /// </summary>
    void NavigateTo<T>() where T : ViewModelBase;

    /// <summary>
    /// Runtime-typed form, for callers that hold a Type. The signature does not restrict it to
    /// ViewModelBase types.
    /// </summary>
    void NavigateTo(Type viewModelType);

    /// <summary>
    /// Shows a view-model the caller has already built and configured.
    /// </summary>
    void NavigateTo(ViewModelBase viewModel);

    /// <summary>
    /// Returns to the earlier screen. Check CanGoBack first.
    /// </summary>
    void Back();
}
