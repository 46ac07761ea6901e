using System;

namespace NorraTia.App.Services;

/// <summary>Applies workstation UI preferences (tray, future locale/theme).</summary>
public interface IInterfaceThemeProvider
{
    InterfacePreferences Current { get; }

    /// <summary>
    /// Palette that goes with Current. Re-read it after Changed fires.
    /// </summary>
    ThemePalette CurrentPalette { get; }

    event EventHandler? Changed;

    /// <summary>Apply and raise <see cref="Changed"/>.</summary>
    void Apply(InterfacePreferences preferences);
}

/// <summary>Maps a resource key + colour into the live ResourceDictionary (keeps the service Avalonia-free of windows).</summary>
public interface IThemeResourceSink
{
    /// <summary>
    /// The key is expected to be one of the ThemeResourceKeys constants.
    /// </summary>
    void Set(string key, Avalonia.Media.Color color);
}
