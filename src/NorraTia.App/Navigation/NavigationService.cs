using NorraTia.App.ViewModels;

namespace NorraTia.App.Navigation;

/// <summary>
/// The shell's <see cref="INavigationService"/>: owns the Back stack and the current view
/// model. Kept UI-free (view resolution is the view's job, keyed off
/// <see cref="CurrentChanged"/>) so it is testable without a UI toolkit.
/// </summary>
/// <param name="resolve">
/// Resolves a view-model type to an instance. <see cref="NavigateTo{T}"/> and
/// <see cref="NavigateTo(Type)"/> resolve through this delegate.
/// </param>
public sealed class NavigationService(Func<Type, ViewModelBase> resolve) : INavigationService
{
    private readonly Func<Type, ViewModelBase> _resolve =
        resolve ?? throw new ArgumentNullException(nameof(resolve));
    private readonly Stack<ViewModelBase> _back = new();

    /// <inheritdoc />
    public ViewModelBase? Current { get; private set; }

    /// <inheritdoc />
    public event EventHandler? CurrentChanged;

    /// <inheritdoc />
    public bool CanGoBack => _back.Count > 0;

    /// <inheritdoc />
    public void NavigateTo<T>() where T : ViewModelBase => NavigateTo(typeof(T));

    /// <inheritdoc />
    public void NavigateTo(Type viewModelType)
    {
        ArgumentNullException.ThrowIfNull(viewModelType);
        NavigateTo(_resolve(viewModelType));
    }

    /// <inheritdoc />
    public void NavigateTo(ViewModelBase viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        // Only the same instance counts as already there. A fresh instance of the current type is
        // still pushed.
        if (ReferenceEquals(Current, viewModel)) return; // already there — do not grow the stack
        // The first navigation pushes nothing, so CanGoBack stays false until a second screen is
        // shown.
        if (Current is not null) _back.Push(Current);
        Current = viewModel;
        // Raised after Current is set, so handlers read the new screen.
        CurrentChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public void Back()
    {
        if (_back.Count == 0) return; // no-op rather than throw
        // The screen being left is dropped, not kept for a forward move.
        Current = _back.Pop();
        CurrentChanged?.Invoke(this, EventArgs.Empty);
    }
}
