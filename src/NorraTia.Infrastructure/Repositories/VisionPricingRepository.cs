using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Repositories;

public sealed class VisionPricingRepository : IVisionPricingRepository
{
    private readonly TenantDbContext _context;

    public VisionPricingRepository(TenantDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// The global config is a row whose OrganizationId is null; when several exist, the one with
    /// the latest EffectiveFromUtc is returned, with no check against the current time, and null
    /// comes back if there are none.
    /// </summary>
    public Task<VisionPricingConfig?> GetGlobalAsync()
    {
        return _context.VisionPricingConfigs
            .Where(v => v.OrganizationId == null)
            .OrderByDescending(v => v.EffectiveFromUtc)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Picks the same way as the global lookup, but only among rows for this organization, so the
    /// global row is never returned as a fallback.
    /// </summary>
    public Task<VisionPricingConfig?> GetTenantOverrideAsync(Guid organizationId)
    {
        return _context.VisionPricingConfigs
            .Where(v => v.OrganizationId == organizationId)
            .OrderByDescending(v => v.EffectiveFromUtc)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Pages over every tenant row, newest effective date first, so one organization can appear on
    /// several entries.
    /// </summary>
    public async Task<IReadOnlyList<VisionPricingConfig>> ListTenantOverridesAsync(int skip, int take)
    {
        return await _context.VisionPricingConfigs
            .Where(v => v.OrganizationId != null)
            .OrderByDescending(v => v.EffectiveFromUtc)
            .Skip(skip)
            .Take(take)
            .ToListAsync();
    }

    /// <summary>
    /// Only marks the entity as added in the context; nothing is stored until the context's changes
    /// are saved.
    /// </summary>
    public async Task AddAsync(VisionPricingConfig config)
    {
        await _context.VisionPricingConfigs.AddAsync(config);
    }

    public Task UpdateAsync(VisionPricingConfig config)
    {
        // Update marks the whole entity as modified for the next save; it works synchronously,
        // hence the completed task.
        _context.VisionPricingConfigs.Update(config);
        return Task.CompletedTask;
    }
}
