using NorraTia.Application.Common;

namespace NorraTia.Application.Services.Economy;

/// <summary>
/// Server-side authorization for managing an organization's interchanges.
/// </summary>
public interface IInterchangeAuthorizationService
{
    /// <summary>
    /// Returns <c>true</c> when the user has authority to manage interchanges for the given
    /// organization.
    /// </summary>
    Task<bool> CanManageOrgInterchangeAsync(Guid userId, Guid organizationId, CancellationToken ct = default);
}
