/*
 * Saves one user's pan and zoom for one panel in an organization. Create requires non-empty user,
 * panel and organization ids. Both Create and SetViewport clamp the zoom into a fixed range, while
 * pan offsets are stored unbounded.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Saved per-user viewport state (pan/zoom) per panel.
/// </summary>
public class UserPanelViewport : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Create and SetViewport clamp zoom with Math.Clamp into this range: a request of 20 is stored
    /// as 16, and 0.05 is stored as 0.1.
    /// </summary>
    private const float MinZoom = 0.1f;
    private const float MaxZoom = 16.0f;

    public Guid OrganizationId { get; set; }
    public Guid UserId { get; private set; }
    public Guid PanelId { get; private set; }
    public float PanX { get; private set; }
    public float PanY { get; private set; }
    public float Zoom { get; private set; } = 1.0f;

    private UserPanelViewport() { }

    public static UserPanelViewport Create(
        Guid userId, Guid panelId, Guid organizationId,
        float panX, float panY, float zoom)
    {
        if (userId == Guid.Empty) throw new ArgumentException("UserId is required", nameof(userId));
        if (panelId == Guid.Empty) throw new ArgumentException("PanelId is required", nameof(panelId));
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required", nameof(organizationId));

        return new UserPanelViewport
        {
            UserId = userId,
            PanelId = panelId,
            OrganizationId = organizationId,
            PanX = panX,
            PanY = panY,
            Zoom = Math.Clamp(zoom, MinZoom, MaxZoom),
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// All three values are replaced together, so a caller that changes only the zoom must still
    /// pass the current pan values.
    /// </summary>
    public void SetViewport(float panX, float panY, float zoom)
    {
        PanX = panX;
        PanY = panY;
        Zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        UpdatedAt = DateTime.UtcNow;
    }
}
