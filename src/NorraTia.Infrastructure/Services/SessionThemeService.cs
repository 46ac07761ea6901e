/*
 * Chooses the UI theme name for a session and lists the theme options a user can pick.
 * ResolveTheme checks the operator preference first, which applies only when override is allowed
 * and the value is valid. It then checks the session policy, and otherwise falls back to the theme
 * for the layout era. GetAvailableThemes labels its "era-default" entry with that era theme.
 */
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

public sealed class SessionThemeService : ISessionThemeService
{
    /// <summary>
    /// Validation ignores case. "era-default" is not in this list, and ResolveTheme also rejects it
    /// explicitly.
    /// </summary>
    private static readonly string[] ValidThemes = ["victorian", "terminal", "clean"];

    private static readonly ThemeOption[] BaseThemeOptions =
    [
        new("era-default", "Era Default", "Use the era-appropriate theme"),
        new("victorian", "Victorian", "Aged parchment, serif fonts, brass accents"),
        new("terminal", "Terminal", "IBM 3270 green phosphor, monospace, CRT aesthetic"),
        new("clean", "Clean", "Modern card-based UI, system fonts")
    ];

    /// <summary>
    /// Example: with override off and policy "terminal", it returns "terminal". With policy
    /// "era-appropriate" and era "steam", it returns "victorian". A valid choice is returned in the
    /// caller's casing, so "Terminal" stays "Terminal".
    /// </summary>
    public string ResolveTheme(string layoutEra, string sessionThemePolicy, bool allowOperatorOverride, string operatorPreference)
    {
        var operatorDefault = GetEraDefaultTheme(layoutEra);

        if (allowOperatorOverride && !string.IsNullOrEmpty(operatorPreference) && operatorPreference != "era-default" && IsValidTheme(operatorPreference))
        {
            return operatorPreference;
        }

        if (!string.IsNullOrEmpty(sessionThemePolicy) && sessionThemePolicy != "era-appropriate" && IsValidTheme(sessionThemePolicy))
        {
            return sessionThemePolicy;
        }

        return operatorDefault;
    }

    public string GetEraDefaultTheme(string era)
    {
        if (string.IsNullOrEmpty(era)) return "clean";

        // Matching happens after lowercasing, so "Steam" gives "victorian". Any unlisted era gives
        // "clean".
        return era.ToLowerInvariant() switch
        {
            "steam" or "pre-1945" => "victorian",
            "transition" or "1945-1970" => "terminal",
            "1970-2000" or "modern" => "clean",
            "2000+" or "current" => "clean",
            _ => "clean"
        };
    }

    /// <inheritdoc />
    public IReadOnlyList<ThemeOption> GetAvailableThemes(string layoutEra)
    {
        var operatorDefault = GetEraDefaultTheme(layoutEra);

        // Example: era "transition" produces the label "Era Default (Terminal)". A new list is
        // built on every call.
        return
        [
            new ThemeOption("era-default", $"Era Default ({(operatorDefault == "victorian" ? "Victorian" : operatorDefault == "terminal" ? "Terminal" : "Clean")})", $"Use the era-appropriate theme: {(operatorDefault == "victorian" ? "Victorian" : operatorDefault == "terminal" ? "Terminal" : "Clean")}"),
            new ThemeOption("victorian", "Victorian", "Aged parchment, serif fonts, brass accents"),
            new ThemeOption("terminal", "Terminal", "IBM 3270 green phosphor, monospace, CRT aesthetic"),
            new ThemeOption("clean", "Clean", "Modern card-based UI, system fonts")
        ];
    }

    private static bool IsValidTheme(string theme)
    {
        return Array.Exists(ValidThemes, t => string.Equals(t, theme, StringComparison.OrdinalIgnoreCase));
    }
}
