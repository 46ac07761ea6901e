using System.Collections.Generic;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Resolves the active UI theme for a session based on era and operator preferences.
/// Same layout runs in multiple eras (1950s, 1980s, modern) with different visual themes.
/// </summary>
public interface ISessionThemeService
{
    /// <summary>
    /// Resolve the effective theme ID for a session.
    /// </summary>
    string ResolveTheme(string layoutEra, string sessionThemePolicy, bool allowOperatorOverride, string operatorPreference);

    /// <summary>
    /// Get the default theme for a given era code.
    /// </summary>
    string GetEraDefaultTheme(string era);

    /// <summary>
    /// List available themes for a given era.
    /// </summary>
    IReadOnlyList<ThemeOption> GetAvailableThemes(string layoutEra);
}

/// <summary>
/// A session theme a player can pick: its key, display name and description.
/// </summary>
public record ThemeOption(string Key, string DisplayName, string Description);
