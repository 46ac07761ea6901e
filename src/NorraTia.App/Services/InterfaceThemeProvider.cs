using NorraTia.App.ViewModels;

namespace NorraTia.App.Services;

/// <summary>
/// Implementation of <see cref="IInterfaceThemeProvider"/>.
/// Resolves the active palette on a preferences change, writes each palette
/// colour to the resource sink, then raises <see cref="Changed"/> so custom
/// renderers re-invalidate.
/// </summary>
public sealed class InterfaceThemeProvider : IInterfaceThemeProvider
{
    private readonly IThemeResourceSink _sink;

    public InterfaceThemeProvider(IThemeResourceSink sink)
    {
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        Current = InterfacePreferences.Default;
        // Only resolves the palette; nothing reaches the sink until the first Apply call.
        CurrentPalette = ThemePalettes.Resolve(Current.InterfaceStyle, Current.PhosphorColor);
    }

    public InterfacePreferences Current { get; private set; }

    public ThemePalette CurrentPalette { get; private set; }

    public event EventHandler? Changed;

    public void Apply(InterfacePreferences preferences)
    {
        // A null argument throws before any state changes.
        ArgumentNullException.ThrowIfNull(preferences);
        Current = preferences;
        CurrentPalette = ThemePalettes.Resolve(preferences.InterfaceStyle, preferences.PhosphorColor);

        // Resources are written before Changed fires, so handlers that redraw already read the new
        // colours.
        foreach (var (key, color) in CurrentPalette.ToResources())
            _sink.Set(key, color);

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
