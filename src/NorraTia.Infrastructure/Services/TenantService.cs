/*
 * Holds the tenant for the current service instance and passes it to TenantDbContext when it is
 * set.
 */
using NorraTia.Application.Common;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

public class TenantService : ITenantService
{
    private readonly TenantDbContext _dbContext;
    private Guid? _currentTenantId;

    public TenantService(TenantDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public Guid? CurrentTenantId => _currentTenantId;

    /// <summary>
    /// Throws while no tenant has been set, so SetCurrentTenant must run first.
    /// </summary>
    public Guid GetCurrentTenantId()
    {
        if (_currentTenantId == null)
            throw new InvalidOperationException("No tenant is currently set");

        return _currentTenantId.Value;
    }

    public void SetCurrentTenant(Guid tenantId)
    {
        _currentTenantId = tenantId;
        _dbContext.SetTenantId(tenantId);
    }

    public void ClearCurrentTenant()
    {
        // Resets only this field; the database context keeps its last tenant.
        _currentTenantId = null;
    }
}
