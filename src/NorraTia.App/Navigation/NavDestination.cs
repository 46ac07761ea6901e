using Avalonia.Input;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Navigation;

/// <summary>
/// One navigable item: the title a menu shows, the view model it navigates to, an optional
/// keyboard accelerator, and whether it is a "primary" destination (the menu puts a
/// separator between the primary block and the rest).
/// </summary>
public sealed record NavDestination(string Title,
                                    ViewModelBase Target,
                                    KeyGesture? Shortcut = null,
                                    bool IsPrimary = false);
