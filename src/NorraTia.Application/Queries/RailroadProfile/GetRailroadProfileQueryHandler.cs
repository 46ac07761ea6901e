/*
 * Loads the current tenant's non-deleted railroad profile as a DTO and wraps the outcome in a
 * Result. Any exception becomes a failure carrying the exception's message.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailroadProfile;

/// <summary>
/// Handler for GetRailroadProfileQuery
/// </summary>
public class GetRailroadProfileQueryHandler : IQueryHandler<GetRailroadProfileQuery, Result<RailroadProfileDto>>
{
    /// <summary>
    /// Supplies both the current tenant id and the profile set read below.
    /// </summary>
    private readonly IApplicationDbContext _context;

    public GetRailroadProfileQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<RailroadProfileDto>> HandleAsync(
        GetRailroadProfileQuery query,
        CancellationToken cancellationToken = default)
    {
        // The try also covers the missing-tenant throw below, so a call without organization
        // context returns a failure instead of propagating the exception.
        try
        {
            var orgId = _context.CurrentTenantId ?? throw new InvalidOperationException("No organization context");

            // The Select runs inside the query, so only the mapped columns are read.
            // FirstOrDefaultAsync yields null when the organization has no undeleted profile.
            var profile = await _context.RailroadProfiles
                .Where(p => p.OrganizationId == orgId && p.DeletedAt == null)
                .Select(p => new RailroadProfileDto
                {
                    Id = p.Id,
                    RailroadName = p.RailroadName,
                    Tagline = p.Tagline,
                    Description = p.Description,
                    PrimaryScale = p.PrimaryScale,
                    Era = p.Era,
                    Region = p.Region,
                    Prototype = p.Prototype,
                    Theme = p.Theme,
                    LayoutSize = p.LayoutSize,
                    LayoutStyle = p.LayoutStyle,
                    ConstructionStatus = p.ConstructionStatus,
                    ControlSystem = p.ControlSystem,
                    SpecialFeatures = p.SpecialFeatures,
                    IsPublic = p.IsPublic,
                    AcceptVisitors = p.AcceptVisitors,
                    ShowInDirectory = p.ShowInDirectory,
                    Website = p.Website,
                    YouTubeChannel = p.YouTubeChannel
                })
                .FirstOrDefaultAsync(cancellationToken);

            // A null profile still goes through Success here, so callers must check the value as
            // well as the result status.
            return Result<RailroadProfileDto>.Success(profile);
        }
        catch (Exception ex)
        {
            return Result<RailroadProfileDto>.Failure($"Failed to retrieve railroad profile: {ex.Message}");
        }
    }
}
