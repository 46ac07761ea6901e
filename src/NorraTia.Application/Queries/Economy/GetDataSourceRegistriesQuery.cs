/*
 * Lists dataset-provenance registrations for one tenant. The handler takes the query's TenantId
 * or, when that is absent, the current tenant. It narrows the registrations with VisibleToTenant,
 * optionally filters them on IsPersistable and orders them by SourceKey. It projects each row into
 * a DataSourceRegistrationDto and returns the list wrapped in a successful Result.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Extensions;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>List dataset-provenance registrations (system-wide + tenant overrides).</summary>
public record GetAllDataSourceRegistrationsQuery : IQuery<Result<IReadOnlyList<DataSourceRegistrationDto>>>
{
    /// <summary>When set, filters on persistability (true = only pull-able rows).</summary>
    public bool? OnlyPersistable { get; init; }

    /// <summary>
    /// Optional explicit tenant context. When not set, the current tenant
    /// is used.
    /// </summary>
    public Guid? TenantId { get; init; }
}

public class GetAllDataSourceRegistrationsQueryHandler
    : IQueryHandler<GetAllDataSourceRegistrationsQuery, Result<IReadOnlyList<DataSourceRegistrationDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetAllDataSourceRegistrationsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<DataSourceRegistrationDto>>> HandleAsync(
        GetAllDataSourceRegistrationsQuery query,
        CancellationToken cancellationToken = default)
    {
        // An explicit TenantId takes priority over the ambient tenant, so a caller can query a
        // tenant other than the current one; without one, CurrentTenantId is used.
        var tenantId = query.TenantId ?? _tenantService.CurrentTenantId;
        // A null OnlyPersistable makes the first clause true, so every row is kept; true keeps
        // only persistable rows, and false keeps only non-persistable ones.
        var dtos = await _context.DataSourceRegistrations
            .VisibleToTenant(tenantId)
            .Where(d => query.OnlyPersistable == null || d.IsPersistable == query.OnlyPersistable)
            .OrderBy(d => d.SourceKey)
            .Select(d => new DataSourceRegistrationDto
            {
                Id = d.Id,
                OrganizationId = d.OrganizationId,
                SourceKey = d.SourceKey,
                DisplayName = d.DisplayName,
                Publisher = d.Publisher,
                License = d.License,
                LicenseUrl = d.LicenseUrl,
                AttributionText = d.AttributionText,
                SourceUrl = d.SourceUrl,
                IsPersistable = d.IsPersistable,
                AccessNotes = d.AccessNotes,
            })
            .ToListAsync(cancellationToken);
        // When nothing matches, the result is an empty list that is still reported as success,
        // because this handler never returns a failure result.
        return Result<IReadOnlyList<DataSourceRegistrationDto>>.Success(dtos);
    }
}
