/*
 * Tracks a current tenant: CurrentTenantId may be null, while GetCurrentTenantId returns a
 * non-nullable Guid.
 */
namespace NorraTia.Application.Common;

public interface ITenantService
{
    Guid? CurrentTenantId { get; }
    Guid GetCurrentTenantId();
    void SetCurrentTenant(Guid tenantId);
    void ClearCurrentTenant();
}
