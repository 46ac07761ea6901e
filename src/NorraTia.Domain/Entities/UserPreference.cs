using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// User preferences including dashboard tour completion status
/// </summary>
public class UserPreference : BaseEntity, ITenantEntity
{
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }

    public Guid? SelectedOrganizationId { get; set; }

    /// <summary>
    /// Whether the user has opted to allow tracking emails for shipments and tracking numbers
    /// </summary>
    public bool AllowEmailTracking { get; set; } = false;

    /// <summary>
    /// Whether the user has completed the dashboard tour
    /// </summary>
    public bool HasCompletedDashboardTour { get; set; } = false;

    /// <summary>
    /// When the user completed the dashboard tour
    /// </summary>
    public DateTime? DashboardTourCompletedAt { get; set; }

    /// <summary>
    /// Version of the tour the user completed (for future tour updates)
    /// </summary>
    public string? DashboardTourVersion { get; set; }

    /// <summary>
    /// User's selected interface style (Modern or Terminal)
    /// </summary>
    public InterfaceStyle InterfaceStyle { get; set; } = InterfaceStyle.Modern;

    /// <summary>
    /// Terminal phosphor color theme (for Terminal interface mode)
    /// </summary>
    public TerminalPhosphorColor TerminalPhosphorColor { get; set; } = TerminalPhosphorColor.GreenClassic;

    /// <summary>
    /// Enable CRT visual effects in Terminal mode (scanlines, vignette, flicker)
    /// </summary>
    public bool TerminalCrtEffects { get; set; } = false;

    /// <summary>
    /// Enable uppercase-only mode in Terminal (authentic 1950s aesthetic)
    /// </summary>
    public bool TerminalUppercaseMode { get; set; } = true;

    /// <summary>
    /// Both sharing flags default to on.
    /// </summary>
    public bool UsePersonalCollectionInPuzzles { get; set; } = true;
    public bool ShareReportingMarksPublicly { get; set; } = true;

    /// <summary>
    /// Preferred scale for the operations layout editor (optional)
    /// </summary>
    public string? OperationsPreferredScale { get; set; }

    // Navigation properties
    public virtual ApplicationUser User { get; set; } = null!;
    /// <summary>
    /// Organization is the tenant row. SelectedOrganization is the user's current choice and may
    /// differ from it or be null.
    /// </summary>
    public virtual Organization Organization { get; set; } = null!;
    public virtual Organization? SelectedOrganization { get; set; }

    /// <summary>
    /// Accepts null, which makes this equivalent to ClearSelectedOrganization.
    /// </summary>
    public void SetSelectedOrganization(Guid? organizationId)
    {
        SelectedOrganizationId = organizationId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ClearSelectedOrganization()
    {
        SelectedOrganizationId = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Mark the dashboard tour as completed
    /// </summary>
    public void CompleteDashboardTour(string tourVersion = "1.0")
    {
        HasCompletedDashboardTour = true;
        DashboardTourCompletedAt = DateTime.UtcNow;
        DashboardTourVersion = tourVersion;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Reset the dashboard tour status so it can be run again
    /// </summary>
    public void ResetDashboardTour()
    {
        HasCompletedDashboardTour = false;
        DashboardTourCompletedAt = null;
        DashboardTourVersion = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Set interface style preference
    /// </summary>
    public void SetInterfaceStyle(InterfaceStyle style)
    {
        InterfaceStyle = style;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Set terminal mode preferences
    /// </summary>
    public void SetTerminalPreferences(TerminalPhosphorColor phosphorColor, bool crtEffects, bool uppercaseMode)
    {
        TerminalPhosphorColor = phosphorColor;
        TerminalCrtEffects = crtEffects;
        TerminalUppercaseMode = uppercaseMode;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Enable Terminal mode
    /// </summary>
    public void EnableTerminalMode()
    {
        InterfaceStyle = InterfaceStyle.Terminal;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Enable Modern mode
    /// </summary>
    public void EnableModernMode()
    {
        InterfaceStyle = InterfaceStyle.Modern;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Check if user prefers terminal interface
    /// </summary>
    public bool IsTerminalMode => InterfaceStyle == InterfaceStyle.Terminal;
}
