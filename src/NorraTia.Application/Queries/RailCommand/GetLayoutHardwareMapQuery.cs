/*
 * Returns the hardware bindings of a layout in the current tenant, each tying a connection and
 * protocol address to a target element. Non-deleted rows are loaded first and then mapped in
 * memory.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities.RailCommand;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RailCommand;

public class GetLayoutHardwareMapQuery : IQuery<List<HardwareBindingDto>>
{
    public Guid LayoutId { get; set; }
}

public class GetLayoutHardwareMapQueryHandler : IQueryHandler<GetLayoutHardwareMapQuery, List<HardwareBindingDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetLayoutHardwareMapQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<HardwareBindingDto>> HandleAsync(GetLayoutHardwareMapQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // No tenant gives an empty list, not null.
        if (tenantId is null) return new List<HardwareBindingDto>();

        // Rows must match layout and organization and have no DeletedAt.
        var bindings = await _context.HardwareBindings
            .Where(b => b.LayoutId == query.LayoutId && b.OrganizationId == tenantId.Value && b.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // TargetType leaves as its enum name through ToString; the other fields are copied
        // unchanged.
        return bindings.Select(b => new HardwareBindingDto
        {
            Id = b.Id,
            ConnectionId = b.ConnectionId,
            ProtocolAddress = b.ProtocolAddress,
            TargetType = b.TargetType.ToString(),
            TargetElementId = b.TargetElementId,
            Description = b.Description
        }).ToList();
    }
}
