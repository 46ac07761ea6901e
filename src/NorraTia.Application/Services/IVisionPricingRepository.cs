/*
 * Stores VisionPricingConfig records: one global config and per-organization overrides, read
 * singly or paged by skip and take, plus add and update.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services;

public interface IVisionPricingRepository
{
    Task<VisionPricingConfig> GetGlobalAsync();

    Task<VisionPricingConfig> GetTenantOverrideAsync(Guid organizationId);

    Task<IReadOnlyList<VisionPricingConfig>> ListTenantOverridesAsync(int skip, int take);

    Task AddAsync(VisionPricingConfig config);

    Task UpdateAsync(VisionPricingConfig config);
}
