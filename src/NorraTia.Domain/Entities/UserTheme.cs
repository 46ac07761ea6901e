using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// User theme entity for theme customization
/// </summary>
public class UserTheme : BaseEntity
{
    /// <summary>
    /// User ID this theme belongs to
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Name of the theme (e.g., "My Custom Theme")
    /// </summary>
    public string ThemeName { get; set; } = "default";

    /// <summary>
    /// Whether this is dark mode theme
    /// </summary>
    public bool IsDarkMode { get; set; } = true;

    /// <summary>
    /// Follow system theme preference
    /// </summary>
    public bool UseSystemTheme { get; set; } = false;

    /// <summary>
    /// Primary brand color (hex, e.g., "#0ea5e9")
    /// </summary>
    public string? PrimaryColor { get; set; }

    /// <summary>
    /// Secondary color (hex)
    /// </summary>
    public string? SecondaryColor { get; set; }

    /// <summary>
    /// Accent color for highlights (hex)
    /// </summary>
    public string? AccentColor { get; set; }

    /// <summary>
    /// Background color (hex)
    /// </summary>
    public string? BackgroundColor { get; set; }

    /// <summary>
    /// Surface color (hex)
    /// </summary>
    public string? SurfaceColor { get; set; }

    /// <summary>
    /// Text color (hex)
    /// </summary>
    public string? TextColor { get; set; }

    /// <summary>
    /// Font family preference
    /// </summary>
    public string? FontFamily { get; set; }

    /// <summary>
    /// Font size preference (e.g., "14px", "16px", "18px")
    /// </summary>
    public string? FontSize { get; set; }

    /// <summary>
    /// Line height preference (e.g., 1.4, 1.6, 1.8)
    /// </summary>
    public decimal? LineHeight { get; set; }

    /// <summary>
    /// Sidebar position (left, right)
    /// </summary>
    public string? SidebarPosition { get; set; }

    /// <summary>
    /// Collapsed sidebar state
    /// </summary>
    public bool CollapsedSidebar { get; set; } = false;

    /// <summary>
    /// Compact mode (reduced padding/margins)
    /// </summary>
    public bool CompactMode { get; set; } = false;

    /// <summary>
    /// Display density (comfortable, compact, cozy)
    /// </summary>
    public string? DensityLevel { get; set; }

    /// <summary>
    /// Border radius preference (e.g., 4, 8, 12, 16)
    /// </summary>
    public int? BorderRadius { get; set; }

    /// <summary>
    /// Animation preferences
    /// </summary>
    public bool ShowAnimations { get; set; } = true;

    /// <summary>
    /// High contrast mode
    /// </summary>
    public bool HighContrast { get; set; } = false;

    /// <summary>
    /// Reduced motion preference (accessibility)
    /// </summary>
    public bool ReducedMotion { get; set; } = false;

    /// <summary>
    /// Custom CSS for advanced users
    /// </summary>
    public string? CustomCss { get; set; }

    /// <summary>
    /// Theme preset (named collection)
    /// </summary>
    public bool IsPreset { get; set; } = false;

    /// <summary>
    /// Shared theme (marketplace)
    /// </summary>
    public bool IsShared { get; set; } = false;

    /// <summary>
    /// Usage count (theme popularity)
    /// </summary>
    public int? UsageCount { get; set; } = 0;

    /// <summary>
    /// Navigation properties
    /// </summary>
    public virtual Identity.ApplicationUser User { get; set; } = null!;

    /// <summary>
    /// Create default theme for new users
    /// </summary>
    public static UserTheme CreateDefault(Guid userId)
    {
        // The default theme sets only the primary and accent colours. Background, surface and text
        // stay null, which differs from ApplyPreset, which always sets them.
        return new UserTheme
        {
            Id = SequentialGuid.NewGuid(),
            UserId = userId,
            ThemeName = "default",
            IsDarkMode = true,
            UseSystemTheme = false,
            PrimaryColor = "#0ea5e9", // sky-500
            AccentColor = "#0284c7", // sky-600
            ShowAnimations = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Apply theme preset
    /// </summary>
    public void ApplyPreset(ThemePreset preset)
    {
        // ThemeName takes the preset's key, such as "midnight", not its DisplayName.
        ThemeName = preset.Name;
        IsDarkMode = preset.IsDark;
        PrimaryColor = preset.PrimaryColor;
        SecondaryColor = preset.SecondaryColor;
        AccentColor = preset.AccentColor;
        BackgroundColor = preset.BackgroundColor;
        SurfaceColor = preset.SurfaceColor;
        TextColor = preset.TextColor;
        // The preset's int becomes the nullable BorderRadius, so after this call it is always set.
        BorderRadius = preset.BorderRadius;
        UpdatedAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Theme preset for quick switching
/// </summary>
public class ThemePreset
{
    /// <summary>
    /// Preset name (midnight, railroad, vintage, etc.)
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Display name
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Whether this is a dark theme
    /// </summary>
    public bool IsDark { get; set; }

    /// <summary>
    /// Primary brand color (hex, e.g., "#0ea5e9")
    /// </summary>
    public string PrimaryColor { get; set; } = string.Empty;

    /// <summary>
    /// Secondary color (hex)
    /// </summary>
    public string? SecondaryColor { get; set; }

    /// <summary>
    /// Accent color for highlights (hex)
    /// </summary>
    public string AccentColor { get; set; } = string.Empty;

    /// <summary>
    /// Background color (hex)
    /// </summary>
    public string BackgroundColor { get; set; } = string.Empty;

    /// <summary>
    /// Surface color (hex)
    /// </summary>
    public string SurfaceColor { get; set; } = string.Empty;

    /// <summary>
    /// Text color (hex)
    /// </summary>
    public string TextColor { get; set; } = string.Empty;

    /// <summary>
    /// Border radius preference (e.g., 4, 8, 12, 16)
    /// </summary>
    public int BorderRadius { get; set; } = 8;

    /// <summary>
    /// Preview thumbnail (optional)
    /// </summary>
    public string? PreviewImage { get; set; }

    /// <summary>
    /// Available presets
    /// </summary>
    public static readonly ThemePreset[] BuiltInPresets = new[]
    {
        new ThemePreset
        {
            // Names act as preset keys and must stay unique within this array.
            Name = "midnight",
            DisplayName = "Midnight Express",
            IsDark = true,
            PrimaryColor = "#0ea5e9", // sky-500
            AccentColor = "#0284c7", // sky-600
            BackgroundColor = "#020617", // slate-950
            SurfaceColor = "#0f172a", // slate-900
            TextColor = "#f8fafc", // slate-50
            BorderRadius = 8
        },
        new ThemePreset
        {
            Name = "railroad",
            DisplayName = "Classic Railroad",
            IsDark = false,
            PrimaryColor = "#dc2626", // red-600
            AccentColor = "#991b1b", // red-800
            BackgroundColor = "#fef3c7", // amber-100
            SurfaceColor = "#ffffff", // white
            TextColor = "#1f2937", // gray-800
            BorderRadius = 4
        },
        new ThemePreset
        {
            Name = "vintage",
            DisplayName = "Vintage Station",
            IsDark = false,
            PrimaryColor = "#92400e", // amber-800
            AccentColor = "#78350f", // amber-900
            BackgroundColor = "#f5f5f4", // stone-50
            SurfaceColor = "#fafaf9", // stone-50
            TextColor = "#292524", // stone-800
            BorderRadius = 2
        },
        new ThemePreset
        {
            Name = "modern",
            DisplayName = "Modern Metro",
            IsDark = true,
            PrimaryColor = "#8b5cf6", // purple-500
            AccentColor = "#7c3aed", // purple-600
            BackgroundColor = "#18181b", // zinc-900
            SurfaceColor = "#27272a", // zinc-800
            TextColor = "#fafafa", // zinc-50
            BorderRadius = 16
        },
        new ThemePreset
        {
            Name = "forest",
            DisplayName = "Forest Line",
            IsDark = true,
            PrimaryColor = "#10b981", // emerald-500
            AccentColor = "#059669", // emerald-600
            BackgroundColor = "#064e3b", // emerald-900
            SurfaceColor = "#047857", // emerald-700
            TextColor = "#f0fdf4", // emerald-50
            BorderRadius = 12
        }
    };
}
