/*
 * Defines asynchronous per-user theme operations: reading, replacing and resetting a theme,
 * applying named presets, saving and deleting custom themes, sharing and importing by string code,
 * and rendering a theme as CSS text. Every method returns a Result wrapper and takes an optional
 * cancellation token.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing user UI themes and personalization
/// </summary>
public interface IThemeService
{
    // ===== Theme Management =====
    Task<Result<UserTheme>> GetUserThemeAsync(Guid userId, CancellationToken cancellationToken = default);
    Task<Result<UserTheme>> UpdateUserThemeAsync(Guid userId, UserTheme theme, CancellationToken cancellationToken = default);
    Task<Result> ResetToDefaultThemeAsync(Guid userId, CancellationToken cancellationToken = default);

    // ===== Theme Presets =====
    Task<Result<List<ThemePreset>>> GetAvailablePresetsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Presets are chosen by their string name, not by an id.
    /// </summary>
    Task<Result<UserTheme>> ApplyPresetAsync(Guid userId, string presetName, CancellationToken cancellationToken = default);
    Task<Result<UserTheme>> SaveCustomThemeAsync(Guid userId, string themeName, UserTheme theme, CancellationToken cancellationToken = default);

    // ===== Saved Themes =====
    Task<Result<List<UserTheme>>> GetSavedThemesAsync(Guid userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// A saved theme is identified by both the owning user id and the theme id.
    /// </summary>
    Task<Result> DeleteSavedThemeAsync(Guid userId, Guid themeId, CancellationToken cancellationToken = default);

    // ===== Theme Sharing =====
    Task<Result<string>> ShareThemeAsync(Guid userId, Guid themeId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The share code is a plain string, the same type that ShareThemeAsync returns.
    /// </summary>
    Task<Result<UserTheme>> ImportSharedThemeAsync(Guid userId, string shareCode, CancellationToken cancellationToken = default);
    /// <summary>
    /// This is not scoped to a user, and count defaults to 10.
    /// </summary>
    Task<Result<List<UserTheme>>> GetPopularThemesAsync(int count = 10, CancellationToken cancellationToken = default);

    // ===== Theme Generation =====
    Task<Result<string>> GenerateThemeCssAsync(UserTheme theme, CancellationToken cancellationToken = default);
    /// <summary>
    /// Like GenerateThemeCssAsync, this takes a theme value and no user id, so it can work on a
    /// theme that was never saved.
    /// </summary>
    Task<Result<string>> GetThemeVariablesAsync(UserTheme theme, CancellationToken cancellationToken = default);
}
