/*
 * Resolves a user's primary and home organizations, either as an id or as the entity, and sets the
 * primary one.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services;

public interface IUserOrganizationService
{
    /// <summary>
    /// The id getters return a nullable Guid, so the result may be empty.
    /// </summary>
    Task<Guid?> GetPrimaryOrganizationIdAsync(Guid userId, CancellationToken cancellationToken = default);

    Task<Organization> GetPrimaryOrganizationAsync(Guid userId, CancellationToken cancellationToken = default);

    Task<Guid?> GetHomeOrganizationIdAsync(Guid userId, CancellationToken cancellationToken = default);

    Task SetPrimaryOrganizationAsync(Guid userId, Guid organizationId, CancellationToken cancellationToken = default);
}
