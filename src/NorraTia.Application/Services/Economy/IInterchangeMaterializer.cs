using NorraTia.Application.Common;

namespace NorraTia.Application.Services.Economy;

/// <summary>
/// Applies the interchange layout transform for a requester organization.
/// </summary>
public interface IInterchangeMaterializer
{
    /// <summary>
    /// Materializes the interchange transform for the requester organization.
    /// </summary>
    Task<Result<InterchangeMaterializationResult>> MaterializeAsync(
        Guid ownerOrganizationId,
        Guid requesterOrganizationId,
        Guid publishedCarrierId,
        Guid? requesterCarrierId,
        Guid requestedNodeId,
        Guid playerLayoutIdOfOwnerCarrier,
        string? actingUserId,
        CancellationToken cancellationToken = default);
}
