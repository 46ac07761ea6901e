/*
 * Answers a division-status query for the current tenant: the handler reads the tenant id, loads
 * divisions through CooDivisionReader capped by MaxDivisions, and returns them with the query's
 * era code in a successful result.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Coo;

public record GetCooDivisionStatusQuery : IQuery<Result<DTOs.RailCommand.Roles.CooDivisionStatusDto>>
{
    public string EraCode { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to six divisions; the alerts handler calls the same reader with 24 instead.
    /// </summary>
    public int MaxDivisions { get; init; } = 6;
}

/// <summary>
/// Reads divisions via <see cref="CooDivisionReader"/>.
/// Tenant-scoped via <c>ITenantService</c>.
/// </summary>
public class GetCooDivisionStatusQueryHandler(
    IApplicationDbContext context, ITenantService tenantService)
    : IQueryHandler<GetCooDivisionStatusQuery, Result<DTOs.RailCommand.Roles.CooDivisionStatusDto>>
{
    private readonly IApplicationDbContext _context = context;
    private readonly ITenantService _tenantService = tenantService;

    public async Task<Result<DTOs.RailCommand.Roles.CooDivisionStatusDto>> HandleAsync(
        GetCooDivisionStatusQuery query, CancellationToken cancellationToken = default)
    {
        // The tenant id is nullable and is handed to the reader unchanged.
        var orgId = _tenantService.CurrentTenantId;
        var divisions = await CooDivisionReader.LoadAsync(_context, orgId, query.MaxDivisions, cancellationToken);

        // A missing tenant id is reported as Guid.Empty rather than as a failure.
        return Result<DTOs.RailCommand.Roles.CooDivisionStatusDto>.Success(new DTOs.RailCommand.Roles.CooDivisionStatusDto
        {
            OrganizationId = orgId ?? Guid.Empty,
            EraCode = query.EraCode,
            Divisions = divisions
        });
    }
}
