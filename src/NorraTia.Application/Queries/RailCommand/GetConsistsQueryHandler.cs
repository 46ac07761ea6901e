/*
 * Loads the current tenant's non-deleted locomotive consists, sorted by name, with their
 * non-deleted members and each member's rolling stock. It then maps them to DTOs whose members are
 * ordered by position. Without a tenant it returns an empty list rather than failing.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetConsistsQueryHandler(IApplicationDbContext context, ITenantService tenantService) : IQueryHandler<GetConsistsQuery, List<ConsistDto>>
{
    public async Task<List<ConsistDto>> HandleAsync(GetConsistsQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = tenantService.CurrentTenantId;

        if (!tenantId.HasValue)
        {
            return [];
        }

        // The filtered Include keeps soft-deleted members out of each consist's Members
        // collection, so they never reach the DTO.
        var consists = await context.LocomotiveConsists
            .Where(c => c.OrganizationId == tenantId.Value && c.DeletedAt == null)
            .Include(c => c.Members.Where(m => m.DeletedAt == null))
                .ThenInclude(m => m.RollingStock)
            .OrderBy(c => c.Name)
            .ToListAsync(cancellationToken);

        // Rolling stock stores the DCC address as text, so a missing rolling stock or text that is
        // not an integer maps to address 0.
        return consists.Select(c => new ConsistDto
        {
            Id = c.Id,
            Name = c.Name,
            ConsistAddress = c.ConsistAddress,
            ConsistType = c.ConsistType,
            IsActive = c.IsActive,
            LeadLocomotiveId = c.LeadLocomotiveId,
            Members = c.Members
                .OrderBy(m => m.Position)
                .Select(m => new ConsistMemberDto
                {
                    RollingStockId = m.RollingStockId,
                    DccAddress = int.TryParse(m.RollingStock?.DccAddress, out var addr) ? addr : 0,
                    Position = m.Position,
                    FacingForward = m.IsFacingForward
                })
                .ToList()
        }).ToList();
    }
}
