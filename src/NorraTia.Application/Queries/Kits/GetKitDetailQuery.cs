/*
 * Loads one kit of the current organization together with its items and each item's rolling stock,
 * and flattens the result into a KitDetailDto with one KitItemDto per item. The handler reads the
 * tenant from the database context and throws when none is set. It returns null when no kit
 * matches both the id and that tenant, so another organization's kit looks the same as a missing
 * one.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Kits;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.Kits;


public class GetKitDetailQuery : IQuery<KitDetailDto>
{
    public Guid Id { get; set; }
}


public class GetKitDetailQueryHandler : IQueryHandler<GetKitDetailQuery, KitDetailDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetKitDetailQueryHandler> _logger;

    public GetKitDetailQueryHandler(
        IApplicationDbContext context,
        ILogger<GetKitDetailQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<KitDetailDto?> HandleAsync(GetKitDetailQuery query, CancellationToken cancellationToken)
    {
        var orgId = _context.CurrentTenantId;
        if (orgId == null)
            throw new InvalidOperationException("No organization context available");

        // Both Include steps are needed because the mapping below reads i.RollingStock fields on
        // every item after the query has run; FirstOrDefaultAsync yields null when no row matches.
        var kit = await _context.Kits
            .Include(k => k.Items)
                .ThenInclude(i => i.RollingStock)
            .FirstOrDefaultAsync(k => k.Id == query.Id && k.OrganizationId == orgId.Value, cancellationToken);

        if (kit == null)
            return null;

        // Counts come from the loaded items: three items with two installed give ItemCount 3 and
        // InstalledCount 2. IsActive is true only when DeletedAt is null, and Tags is copied into
        // a new list.
        return new KitDetailDto
        {
            Id = kit.Id,
            OrganizationId = kit.OrganizationId,
            Name = kit.Name,
            Description = kit.Description,
            Category = kit.Category,
            Tags = kit.Tags.ToList(),
            Notes = kit.Notes,
            ItemCount = kit.Items.Count,
            InstalledCount = kit.Items.Count(i => i.IsInstalled),
            IsActive = kit.DeletedAt == null,
            CreatedAt = kit.CreatedAt,
            UpdatedAt = kit.UpdatedAt,
            Items = kit.Items.Select(i => new KitItemDto
            {
                Id = i.Id,
                KitId = i.KitId,
                RollingStockId = i.RollingStockId,
                RollingStockName = i.RollingStock.Name,
                ReportingMark = i.RollingStock.ReportingMark,
                RoadNumber = i.RollingStock.RoadNumber,
                RoadName = i.RollingStock.RoadName,
                RollingStockType = i.RollingStock.Type,
                IsInstalled = i.IsInstalled,
                InstalledAt = i.InstalledAt,
                AddedAt = i.CreatedAt
            }).ToList()
        };
    }
}
