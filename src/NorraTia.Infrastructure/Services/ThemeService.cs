/*
 * Manages per-user display themes held in the tenant database, where a user's oldest live row acts
 * as their active theme and any further rows are saved, shared or imported copies. Reads of the
 * active theme go through an in-memory cache keyed by user id. The update, reset and preset
 * methods save first and then evict that key, so the next read reloads from the database. Sharing
 * turns a theme id into a short URL-safe code, which another user decodes to copy the shared row
 * into a new row of their own. A theme is finally rendered either as a :root style sheet or as a
 * JSON map of variables.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorraTia.Infrastructure.Services;

public class ThemeService : IThemeService
{
    // A theme may come from another user's shared theme, so its values reach the style sheet only
    // in their own form (a hex or named colour, plain font names), and its custom CSS only when it
    // can neither leave the style sheet nor load anything (no markup, escapes, url(), image(),
    // image-set(), src(), @import or expression()).
    private static readonly Regex CssColor = new(@"^#?[0-9A-Za-z]+$");
    private static readonly Regex CssFontFamily = new(@"^[\w\s,'""-]+$");
    private static readonly Regex UnsafeCustomCss = new(@"[<>\\]|url\s*\(|image(-set)?\s*\(|src\s*\(|@import|expression\s*\(", RegexOptions.IgnoreCase);

    private readonly TenantDbContext _context;
    private readonly IMemoryCache _cache;
    private readonly ILogger<ThemeService> _logger;

    public ThemeService(
        TenantDbContext context,
        IMemoryCache cache,
        ILogger<ThemeService> logger)
    {
        _context = context;
        _cache = cache;
        _logger = logger;
    }

    public async Task<Result<UserTheme>> GetUserThemeAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        // This key format must match the keys removed in UpdateUserThemeAsync,
        // ResetToDefaultThemeAsync and ApplyPresetAsync, or those changes would stay hidden behind
        // a stale entry.
        var cacheKey = $"theme_{userId}";
        if (_cache.TryGetValue(cacheKey, out UserTheme? cachedTheme))
        {
            // A cache hit skips the database entirely and returns the object that was stored in
            // the cache.
            return Result<UserTheme>.Success(cachedTheme!);
        }

        var theme = await FindUserThemeAsync(userId, cancellationToken);

        if (theme == null)
        {
            // A user with no live theme gets a default one created and saved on first read, so
            // this method never returns a failure.
            theme = UserTheme.CreateDefault(userId);
            _context.Set<UserTheme>().Add(theme);
            await _context.SaveChangesAsync(cancellationToken);
        }

        // The entry expires 30 minutes after it is set, whether or not it is read in between,
        // unless a write evicts it sooner.
        _cache.Set(cacheKey, theme, TimeSpan.FromMinutes(30));
        return Result<UserTheme>.Success(theme);
    }

    public async Task<Result<UserTheme>> UpdateUserThemeAsync(Guid userId, UserTheme theme, CancellationToken cancellationToken = default)
    {
        var existingTheme = await FindUserThemeAsync(userId, cancellationToken);

        // With no live theme, a new row is built from the incoming values. Otherwise the settings
        // are copied onto the tracked row, so its Id, UserId and CreatedAt stay unchanged.
        if (existingTheme == null)
        {
            // Create new theme
            existingTheme = new UserTheme
            {
                UserId = userId,
                ThemeName = theme.ThemeName,
                IsDarkMode = theme.IsDarkMode,
                UseSystemTheme = theme.UseSystemTheme,
                PrimaryColor = theme.PrimaryColor,
                SecondaryColor = theme.SecondaryColor,
                AccentColor = theme.AccentColor,
                BackgroundColor = theme.BackgroundColor,
                SurfaceColor = theme.SurfaceColor,
                TextColor = theme.TextColor,
                FontFamily = theme.FontFamily,
                FontSize = theme.FontSize,
                LineHeight = theme.LineHeight,
                SidebarPosition = theme.SidebarPosition,
                CollapsedSidebar = theme.CollapsedSidebar,
                CompactMode = theme.CompactMode,
                DensityLevel = theme.DensityLevel,
                BorderRadius = theme.BorderRadius,
                ShowAnimations = theme.ShowAnimations,
                HighContrast = theme.HighContrast,
                ReducedMotion = theme.ReducedMotion,
                CustomCss = theme.CustomCss,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            _context.Set<UserTheme>().Add(existingTheme);
        }
        else
        {
            // Update existing theme
            CopyThemeSettings(theme, existingTheme);
            existingTheme.UpdatedAt = DateTime.UtcNow;
        }

        await _context.SaveChangesAsync(cancellationToken);
        
        // Eviction follows the save, so if SaveChangesAsync throws, this line is never reached and
        // the cache is left untouched.
        _cache.Remove($"theme_{userId}");
        
        _logger.LogInformation("Updated theme for user {UserId}", userId);
        return Result<UserTheme>.Success(existingTheme);
    }

    public async Task<Result> ResetToDefaultThemeAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var theme = await FindUserThemeAsync(userId, cancellationToken);

        // With no live theme, nothing is created and success is still returned; the next
        // GetUserThemeAsync call will create the default.
        if (theme != null)
        {
            // The default theme is only a source of values and is never added to the context, so
            // the existing row keeps its identity and creation time.
            CopyThemeSettings(UserTheme.CreateDefault(userId), theme);
            theme.UpdatedAt = DateTime.UtcNow;
            
            await _context.SaveChangesAsync(cancellationToken);
            _cache.Remove($"theme_{userId}");
        }

        return Result.Success();
    }

    public Task<Result<List<ThemePreset>>> GetAvailablePresetsAsync(CancellationToken cancellationToken = default)
    {
        // ToList hands the caller a new list, so changing it does not alter BuiltInPresets.
        return Task.FromResult(Result<List<ThemePreset>>.Success(ThemePreset.BuiltInPresets.ToList()));
    }

    public async Task<Result<UserTheme>> ApplyPresetAsync(Guid userId, string presetName, CancellationToken cancellationToken = default)
    {
        // Names must match exactly and case-sensitively. An unknown name fails before any database
        // access.
        var preset = ThemePreset.BuiltInPresets.FirstOrDefault(p => p.Name == presetName);
        if (preset == null)
        {
            return Result<UserTheme>.Failure("Preset not found");
        }

        var theme = await FindUserThemeAsync(userId, cancellationToken);

        if (theme == null)
        {
            // The new default row and the preset values applied to it are written by the single
            // SaveChangesAsync call below.
            theme = UserTheme.CreateDefault(userId);
            _context.Set<UserTheme>().Add(theme);
        }

        theme.ApplyPreset(preset);
        await _context.SaveChangesAsync(cancellationToken);
        
        _cache.Remove($"theme_{userId}");
        
        _logger.LogInformation("Applied preset {PresetName} for user {UserId}", presetName, userId);
        return Result<UserTheme>.Success(theme);
    }

    public async Task<Result<UserTheme>> SaveCustomThemeAsync(Guid userId, string themeName, UserTheme theme, CancellationToken cancellationToken = default)
    {
        // This always inserts a new row, even when the name is already in use. Because
        // FindUserThemeAsync picks the oldest row, a user who already has a theme keeps it as the
        // active one.
        var customTheme = new UserTheme
        {
            UserId = userId,
            ThemeName = themeName,
            IsDarkMode = theme.IsDarkMode,
            PrimaryColor = theme.PrimaryColor,
            SecondaryColor = theme.SecondaryColor,
            AccentColor = theme.AccentColor,
            BackgroundColor = theme.BackgroundColor,
            SurfaceColor = theme.SurfaceColor,
            TextColor = theme.TextColor,
            FontFamily = theme.FontFamily,
            FontSize = theme.FontSize,
            BorderRadius = theme.BorderRadius,
            CustomCss = theme.CustomCss,
            IsPreset = false,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        _context.Set<UserTheme>().Add(customTheme);
        await _context.SaveChangesAsync(cancellationToken);
        
        return Result<UserTheme>.Success(customTheme);
    }

    public async Task<Result<List<UserTheme>>> GetSavedThemesAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        // Lists the user's own live, non-preset rows with the newest first.
        var themes = await _context.Set<UserTheme>()
            .Where(t => t.UserId == userId && !t.IsPreset && t.DeletedAt == null)
            .OrderByDescending(t => t.CreatedAt)
            .ToListAsync(cancellationToken);

        return Result<List<UserTheme>>.Success(themes);
    }

    public async Task<Result> DeleteSavedThemeAsync(Guid userId, Guid themeId, CancellationToken cancellationToken = default)
    {
        // Matching on UserId as well as Id means another user's theme id yields "Theme not found".
        var theme = await _context.Set<UserTheme>()
            .FirstOrDefaultAsync(t => t.Id == themeId && t.UserId == userId && t.DeletedAt == null, cancellationToken);

        if (theme == null)
        {
            return Result.Failure("Theme not found");
        }

        // This is a soft delete: the row stays in the table, and the DeletedAt == null filters in
        // the other queries skip it.
        theme.DeletedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync(cancellationToken);
        
        return Result.Success();
    }

    public async Task<Result<string>> ShareThemeAsync(Guid userId, Guid themeId, CancellationToken cancellationToken = default)
    {
        var theme = await _context.Set<UserTheme>()
            .FirstOrDefaultAsync(t => t.Id == themeId && t.UserId == userId && t.DeletedAt == null, cancellationToken);

        if (theme == null)
        {
            return Result<string>.Failure("Theme not found");
        }

        // Sharing the same theme again changes nothing and returns the same code, because the code
        // depends only on the id.
        theme.IsShared = true;
        await _context.SaveChangesAsync(cancellationToken);

        // Generate share code from theme ID
        var shareCode = GenerateShareCode(themeId);
        return Result<string>.Success(shareCode);
    }

    public async Task<Result<UserTheme>> ImportSharedThemeAsync(Guid userId, string shareCode, CancellationToken cancellationToken = default)
    {
        // DecodeShareCode returns null for any code it cannot turn into a Guid.
        var themeId = DecodeShareCode(shareCode);
        if (themeId == null)
        {
            return Result<UserTheme>.Failure("Invalid share code");
        }

        // There is no owner filter here: any live, shared theme can be imported, including the
        // caller's own.
        var sharedTheme = await _context.Set<UserTheme>()
            .FirstOrDefaultAsync(t => t.Id == themeId.Value && t.IsShared && t.DeletedAt == null, cancellationToken);

        if (sharedTheme == null)
        {
            return Result<UserTheme>.Failure("Shared theme not found");
        }

        // The copy belongs to the importer and its name gains a suffix, so a theme named "Ocean"
        // becomes "Ocean (Imported)".
        var importedTheme = new UserTheme
        {
            UserId = userId,
            ThemeName = sharedTheme.ThemeName + " (Imported)",
            IsDarkMode = sharedTheme.IsDarkMode,
            PrimaryColor = sharedTheme.PrimaryColor,
            SecondaryColor = sharedTheme.SecondaryColor,
            AccentColor = sharedTheme.AccentColor,
            BackgroundColor = sharedTheme.BackgroundColor,
            SurfaceColor = sharedTheme.SurfaceColor,
            TextColor = sharedTheme.TextColor,
            FontFamily = sharedTheme.FontFamily,
            FontSize = sharedTheme.FontSize,
            BorderRadius = sharedTheme.BorderRadius,
            CustomCss = sharedTheme.CustomCss,
            IsPreset = false,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        _context.Set<UserTheme>().Add(importedTheme);
        // A null count counts as 0. The new row and the incremented count are committed together
        // by the one SaveChangesAsync call.
        sharedTheme.UsageCount = sharedTheme.UsageCount.GetValueOrDefault() + 1;
        await _context.SaveChangesAsync(cancellationToken);

        return Result<UserTheme>.Success(importedTheme);
    }

    public async Task<Result<List<UserTheme>>> GetPopularThemesAsync(int count = 10, CancellationToken cancellationToken = default)
    {
        // At most count rows are returned, so a count of 0 gives an empty list.
        var themes = await _context.Set<UserTheme>()
            .Where(t => t.IsShared && t.DeletedAt == null)
            .OrderByDescending(t => t.UsageCount)
            .Take(count)
            .ToListAsync(cancellationToken);

        return Result<List<UserTheme>>.Success(themes);
    }

    public async Task<Result<string>> GenerateThemeCssAsync(UserTheme theme, CancellationToken cancellationToken = default)
    {
        var css = new System.Text.StringBuilder();
        
        css.AppendLine(":root {");
        // Each colour is used only if it passes CssColor; otherwise the fallback is written. For
        // example, "#ff0000" is kept, while "red;}" becomes "#0ea5e9".
        css.AppendLine($"  --primary-color: {CssValue(theme.PrimaryColor, CssColor) ?? "#0ea5e9"};");
        css.AppendLine($"  --secondary-color: {CssValue(theme.SecondaryColor, CssColor) ?? "#64748b"};");
        css.AppendLine($"  --accent-color: {CssValue(theme.AccentColor, CssColor) ?? "#0284c7"};");
        // The background, surface and text fallbacks depend on IsDarkMode; a light theme with no
        // background gets "#ffffff".
        css.AppendLine($"  --background-color: {CssValue(theme.BackgroundColor, CssColor) ?? (theme.IsDarkMode ? "#020617" : "#ffffff")};");
        css.AppendLine($"  --surface-color: {CssValue(theme.SurfaceColor, CssColor) ?? (theme.IsDarkMode ? "#0f172a" : "#f8fafc")};");
        css.AppendLine($"  --text-color: {CssValue(theme.TextColor, CssColor) ?? (theme.IsDarkMode ? "#f8fafc" : "#1e293b")};");
        // A null BorderRadius is written as "8px".
        css.AppendLine($"  --border-radius: {theme.BorderRadius ?? 8}px;");
        
        // There is no fallback font: the variable is left out when the value is null, empty or
        // fails CssFontFamily.
        if (!string.IsNullOrEmpty(CssValue(theme.FontFamily, CssFontFamily)))
        {
            css.AppendLine($"  --font-family: {theme.FontFamily};");
        }
        
        // Any other value, including null or "medium", gives 16px.
        var fontSize = theme.FontSize switch
        {
            "small" => "14px",
            "large" => "18px",
            "xl" => "20px",
            _ => "16px"
        };
        css.AppendLine($"  --font-size: {fontSize};");
        // A null LineHeight is written as 1.5.
        css.AppendLine($"  --line-height: {theme.LineHeight ?? 1.5m};");
        
        css.AppendLine("}");
        
        // Custom CSS is appended unchanged after the :root block, or dropped whole if any part of
        // it matches UnsafeCustomCss.
        if (!string.IsNullOrEmpty(theme.CustomCss) && !UnsafeCustomCss.IsMatch(theme.CustomCss))
        {
            css.AppendLine();
            css.AppendLine(theme.CustomCss);
        }

        // No work is awaited; Task.FromResult only wraps the finished string.
        return await Task.FromResult(Result<string>.Success(css.ToString()));
    }

    public async Task<Result<string>> GetThemeVariablesAsync(UserTheme theme, CancellationToken cancellationToken = default)
    {
        // These are the same fallbacks as in GenerateThemeCssAsync, applied here only when a value
        // is null.
        var variables = new Dictionary<string, string>
        {
            ["primaryColor"] = theme.PrimaryColor ?? "#0ea5e9",
            ["secondaryColor"] = theme.SecondaryColor ?? "#64748b",
            ["accentColor"] = theme.AccentColor ?? "#0284c7",
            ["backgroundColor"] = theme.BackgroundColor ?? (theme.IsDarkMode ? "#020617" : "#ffffff"),
            ["surfaceColor"] = theme.SurfaceColor ?? (theme.IsDarkMode ? "#0f172a" : "#f8fafc"),
            ["textColor"] = theme.TextColor ?? (theme.IsDarkMode ? "#f8fafc" : "#1e293b"),
            ["borderRadius"] = $"{theme.BorderRadius ?? 8}px",
            ["isDarkMode"] = theme.IsDarkMode.ToString().ToLower()
        };

        return await Task.FromResult(Result<string>.Success(JsonSerializer.Serialize(variables)));
    }

    /// <summary>
    /// Returns null when the value is null or does not match the pattern, which lets the caller's
    /// ?? supply the fallback.
    /// </summary>
    private static string? CssValue(string? value, Regex form) => value != null && form.IsMatch(value) ? value : null;

    // The user's theme is their oldest live one, so every method reads and writes the same row.
    private Task<UserTheme?> FindUserThemeAsync(Guid userId, CancellationToken cancellationToken)
    {
        // Callers that change the theme save through the same context, so the row returned here is
        // tracked and its edits persist.
        return _context.Set<UserTheme>()
            .Where(t => t.UserId == userId && t.DeletedAt == null)
            .OrderBy(t => t.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);
    }

    // Copies every user-editable theme setting; identity, ownership and timestamps are left alone.
    private static void CopyThemeSettings(UserTheme source, UserTheme target)
    {
        target.ThemeName = source.ThemeName;
        target.IsDarkMode = source.IsDarkMode;
        target.UseSystemTheme = source.UseSystemTheme;
        target.PrimaryColor = source.PrimaryColor;
        target.SecondaryColor = source.SecondaryColor;
        target.AccentColor = source.AccentColor;
        target.BackgroundColor = source.BackgroundColor;
        target.SurfaceColor = source.SurfaceColor;
        target.TextColor = source.TextColor;
        target.FontFamily = source.FontFamily;
        target.FontSize = source.FontSize;
        target.LineHeight = source.LineHeight;
        target.SidebarPosition = source.SidebarPosition;
        target.CollapsedSidebar = source.CollapsedSidebar;
        target.CompactMode = source.CompactMode;
        target.DensityLevel = source.DensityLevel;
        target.BorderRadius = source.BorderRadius;
        target.ShowAnimations = source.ShowAnimations;
        target.HighContrast = source.HighContrast;
        target.ReducedMotion = source.ReducedMotion;
        target.CustomCss = source.CustomCss;
    }

    private string GenerateShareCode(Guid themeId)
    {
        // A Guid's 16 bytes encode to 24 base64 characters ending in "==". The swaps make the
        // string URL-safe, and trimming leaves a 22-character code.
        return Convert.ToBase64String(themeId.ToByteArray())
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }

    private Guid? DecodeShareCode(string shareCode)
    {
        try
        {
            // Reverses the character swaps. A 22-character code gives 22 % 4 = 2, so two '=' are
            // added to restore 24 characters.
            var base64 = shareCode.Replace('-', '+').Replace('_', '/');
            var padding = base64.Length % 4;
            if (padding > 0)
            {
                base64 = base64.PadRight(base64.Length + 4 - padding, '=');
            }
            var bytes = Convert.FromBase64String(base64);
            // The Guid constructor needs exactly 16 bytes, so a code that decodes to any other
            // length throws and falls into the catch.
            return new Guid(bytes);
        }
        catch
        {
            // Invalid base64, a wrong byte count or a null code all end here as null, which the
            // caller reports as "Invalid share code".
            return null;
        }
    }
}
