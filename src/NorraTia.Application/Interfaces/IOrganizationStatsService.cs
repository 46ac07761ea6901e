using NorraTia.Application.DTOs.Admin;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Stats service providing member counts, activity stats, and storage usage for an organization.
/// </summary>
public interface IOrganizationStatsService
{
    /// <summary>
    /// Read-only statistics for one organization.
    /// </summary>
    Task<int> GetMemberCountAsync(Guid organizationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The days argument sets the look-back window, 30 by default.
    /// </summary>
    Task<OrganizationActivityStatsDto> GetActivityStatsAsync(Guid organizationId, int days = 30, CancellationToken cancellationToken = default);
    Task<StorageUsageDto> GetStorageUsageAsync(Guid organizationId, CancellationToken cancellationToken = default);
}
