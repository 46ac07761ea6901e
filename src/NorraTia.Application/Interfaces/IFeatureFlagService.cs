/*
 * Manages FeatureFlag records. Flags can be read by id, key or category, or all at once, and
 * IsEnabledAsync and IsEnabledForUserAsync answer whether a key is on globally or for a particular
 * user. Creation sets the enabled state, rollout percentage, category and environment, and later
 * calls change each of these separately. Every write records who made it. InvalidateCache and
 * SeedDefaultFlagsAsync sit beside these for cache reset and default setup.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

public interface IFeatureFlagService
{
    Task<IReadOnlyList<FeatureFlag>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FeatureFlag>> GetByCategoryAsync(string category, CancellationToken cancellationToken = default);
    /// <summary>
    /// Key and id lookups return a nullable flag, so callers must handle a missing one.
    /// </summary>
    Task<FeatureFlag?> GetByKeyAsync(string key, CancellationToken cancellationToken = default);
    Task<FeatureFlag?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    Task<bool> IsEnabledAsync(string key, CancellationToken cancellationToken = default);
    Task<bool> IsEnabledForUserAsync(string key, Guid userId, CancellationToken cancellationToken = default);

    Task<FeatureFlag> CreateAsync(string key, string name, string? description, bool isEnabled, int rolloutPercentage, string category, string environment, string createdBy, CancellationToken cancellationToken = default);
    /// <summary>
    /// Each change method takes the acting user's name and returns the updated flag, except
    /// DeleteAsync, which takes a deletedBy name and returns nothing. Category is nullable only on
    /// update.
    /// </summary>
    Task<FeatureFlag> UpdateAsync(Guid id, string name, string? description, string? category, string updatedBy, CancellationToken cancellationToken = default);
    Task<FeatureFlag> ToggleAsync(Guid id, string updatedBy, CancellationToken cancellationToken = default);
    Task<FeatureFlag> EnableAsync(Guid id, string updatedBy, CancellationToken cancellationToken = default);
    Task<FeatureFlag> DisableAsync(Guid id, string updatedBy, CancellationToken cancellationToken = default);
    Task<FeatureFlag> SetRolloutPercentageAsync(Guid id, int percentage, string updatedBy, CancellationToken cancellationToken = default);
    Task<FeatureFlag> SetEnvironmentAsync(Guid id, string environment, string updatedBy, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, string deletedBy, CancellationToken cancellationToken = default);

    void InvalidateCache();
    Task SeedDefaultFlagsAsync(string createdBy, CancellationToken cancellationToken = default);
}
