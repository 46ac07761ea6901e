using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Per-tenant hard stop for Anthropic usage.
/// </summary>
public interface ITenantWebbUsageGuard
{
    /// <summary>Gets the per-org usage row, creating one for the current month if absent.</summary>
    Task<TenantWebbUsage> GetOrCreateAsync(Guid organizationId, CancellationToken ct);

    /// <summary>True iff the tenant's month-to-date spend plus the next call's
    /// pre-call cost estimate fits under the monthly cost limit.</summary>
    Task<bool> CanProceedAsync(Guid organizationId, decimal estimatedCost, CancellationToken ct);

    /// <summary>Adds a completed call's cost to the tenant's running total.</summary>
    Task RecordCostAsync(Guid organizationId, decimal cost, CancellationToken ct);
}
