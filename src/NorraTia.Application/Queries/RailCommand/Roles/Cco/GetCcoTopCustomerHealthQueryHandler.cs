/*
 * Returns a health summary for the tenant's top customers. The query carries an era code and a
 * customer count, and the handler passes that count to CcoCustomerReader. The cells it returns are
 * wrapped in a DTO that is always marked approximate.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Cco;

public record GetCcoTopCustomerHealthQuery : IQuery<Result<CcoTopCustomerHealthDto>>
{
    public string EraCode { get; init; } = string.Empty;
    /// <summary>
    /// Unless the caller overrides it, six customers are requested.
    /// </summary>
    public int TopCount { get; init; } = 6;
}

public class GetCcoTopCustomerHealthQueryHandler : IQueryHandler<GetCcoTopCustomerHealthQuery, Result<CcoTopCustomerHealthDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCcoTopCustomerHealthQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CcoTopCustomerHealthDto>> HandleAsync(GetCcoTopCustomerHealthQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;

        // The reader receives the raw tenant id, which may be null, and decides which customers
        // fill the cells.
        var cells = await CcoCustomerReader.LoadAsync(_context, tenantId, query.TopCount, cancellationToken);

        var dto = new CcoTopCustomerHealthDto
        {
            OrganizationId = tenantId ?? Guid.Empty,
            EraCode = query.EraCode,
            IsApproximate = true,
            Cells = cells,
        };

        return Result<CcoTopCustomerHealthDto>.Success(dto);
    }
}
