/*
 * Records that a user routed a wire within an organization, optionally to a line and with a
 * comment. Create generates a fresh Id and a short PublicId, and stamps RoutedAt and CreatedAt.
 */
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class Route : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid WireId { get; set; }
    public virtual Wire Wire { get; set; }
    public Guid UserId { get; set; }
    public virtual ApplicationUser User { get; set; }
    public Guid? RouteToLineId { get; set; }
    public virtual Line RouteToLine { get; set; }
    public string? Comment { get; set; }

    public static Route Create(Guid wireId, Guid userId, Guid organizationId, Guid? routeToLineId = null, string? comment = null)
    {
        // PublicId is the first 8 of the 32 hex digits of a new Guid in "N" format (no hyphens),
        // which gives 16^8 possible values.
        return new Route
        {
            Id = Guid.NewGuid(),
            WireId = wireId,
            UserId = userId,
            OrganizationId = organizationId,
            RouteToLineId = routeToLineId,
            Comment = comment,
            RoutedAt = DateTime.UtcNow,
            PublicId = Guid.NewGuid().ToString("N")[..8],  // 8-char URL-safe id
            CreatedAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// The initializer default only matters for instances not built by Create, because Create
    /// overwrites it with its own UtcNow read.
    /// </summary>
    public DateTime RoutedAt { get; set; } = DateTime.UtcNow;
}
