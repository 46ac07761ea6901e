using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Application.Services.Economy;

/// <summary>
/// The deployment gesture (R1, control 4). Auto-attach materialises the agreement on
/// the player's side so a published carrier is never an orphan (§ 2.6). Both the
/// counterparty edge and the agreement carry the same <see cref="InterchangeProtocol.Ccims5"/>
/// value so the wire-protocol contract (Primitive 3, control 6) reads one answer from
/// either side.
/// </summary>
public sealed class InterchangeMaterializer(IApplicationDbContext context) : IInterchangeMaterializer
{
    public async Task<Result<InterchangeMaterializationResult>> MaterializeAsync(
        Guid ownerOrganizationId,
        Guid requesterOrganizationId,
        Guid publishedCarrierId,
        Guid? requesterCarrierId,
        Guid requestedNodeId,
        Guid playerLayoutIdOfOwnerCarrier,
        string actingUserId,
        CancellationToken cancellationToken = default)
    {
        // A null RequesterCarrierId falls back to the published carrier id, so the check below
        // rejects it along with the case where both ids match. Either way no carrier could link to
        // itself.
        Guid ownCarrierId = requesterCarrierId ?? publishedCarrierId;
        if (ownCarrierId == publishedCarrierId)
        {
            return Result<InterchangeMaterializationResult>.Failure(
                "Requester must supply its own carrier (RequesterCarrierId) to interchange with the published carrier.");
        }

        // Idempotency first: if the carrier-side edge for this pair already exists, we
        // short-circuit without re-resolving the endpoint — the deployment gesture is
        // honoured the first time it lands (control 2).
        CarrierInterchange? existingCarrierEdge = await context.Set<CarrierInterchange>()
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(ci =>
                ci.DeletedAt == null &&
                ci.OrganizationId == requesterOrganizationId &&
                ci.CarrierId == ownCarrierId &&
                ci.CounterpartyCarrierId == publishedCarrierId &&
                ci.InterchangeNodeId == requestedNodeId,
                cancellationToken);
        // A repeat request for the same organisation, carrier, counterparty carrier and node
        // returns the existing edge with Created false and no agreement id. This means the caller
        // cannot assume an agreement accompanies every success.
        if (existingCarrierEdge is not null)
        {
            return Result<InterchangeMaterializationResult>.Success(new InterchangeMaterializationResult(
                Created: false,
                CarrierInterchangeId: existingCarrierEdge.Id,
                InterchangeAgreementId: null));
        }

        // Resolve endpoints. The requester's already-attached interchange/port carrier
        // anchors the endpoint; without one we fail fast (auto-attach can land only on a
        // node the player already owns the physical side of, R1).
        (Guid stagingCarrierId, Guid nodeRowId)? endpoint = await ResolveEndpointAsync(
            requesterOrganizationId, cancellationToken);
        if (endpoint is null)
        {
            return Result<InterchangeMaterializationResult>.Failure(
                "Requester has no active staging/interchange/port connection to anchor the interchange endpoint.");
        }

        // The owner-side endpoint layout is the publisher's carrier layout (R1); an
        // empty layout id cannot receive the interchange.
        if (playerLayoutIdOfOwnerCarrier == Guid.Empty)
        {
            // This check runs only after the endpoint lookup, so a requester with no anchor gets
            // that failure first even when the layout id is also empty.
            return Result<InterchangeMaterializationResult>.Failure(
                "Published carrier owner has no resolvable layout to receive the interchange.");
        }

        (Guid stagingId, Guid nodeId) = endpoint.Value;

        var carrierEdge = CarrierInterchange.Create(
            organizationId: requesterOrganizationId,
            carrierId: ownCarrierId,
            counterpartyCarrierId: publishedCarrierId,
            interchangeNodeId: requestedNodeId,
            protocolPreference: InterchangeProtocol.Ccims5,
            perDiemPolicy: PerDiemPolicy.Honor);

        // The edge and agreement are only added to the context here; nothing is saved in this
        // method, so the caller must persist them. If saving fails, neither row exists, and a
        // retry takes the create path again.
        context.Set<CarrierInterchange>().Add(carrierEdge);

        // The agreement reuses the edge's protocol and per-diem values so both sides report the
        // same answer.
        var agreement = InterchangeAgreement.Create(
            originatingOrganizationId: requesterOrganizationId,
            originatingLayoutId: stagingId,
            originatingNodeId: nodeId,
            receivingOrganizationId: ownerOrganizationId,
            receivingLayoutId: playerLayoutIdOfOwnerCarrier,
            receivingNodeId: requestedNodeId,
            protocolPreference: InterchangeProtocol.Ccims5,
            perDiemPolicy: PerDiemPolicy.Honor,
            createdBy: actingUserId);

        context.Set<InterchangeAgreement>().Add(agreement);

        // The returned ids come from the unsaved entities.
        return Result<InterchangeMaterializationResult>.Success(new InterchangeMaterializationResult(
            Created: true,
            CarrierInterchangeId: carrierEdge.Id,
            InterchangeAgreementId: agreement.Id));
    }

    /// <summary>
    /// Pick a staging anchor and an interchange/port node both on the same player's
    /// layout. v0/v1 contract: deterministic pick (alphabetical by Name) so two
    /// materialisation calls against the same organization converge on the same anchor.
    /// </summary>
    private async Task<(Guid StagingCarrierId, Guid NodeId)?> ResolveEndpointAsync(
        Guid organizationId,
        CancellationToken cancellationToken)
    {
        // Query filters are bypassed, so rows those filters would hide can still anchor the
        // endpoint. Ordering by Name makes repeated calls for one organisation pick the same
        // connection, as long as names are distinct.
        LayoutNetworkConnection? anchor = await context.Set<LayoutNetworkConnection>()
            .IgnoreQueryFilters()
            .Where(c => c.OrganizationId == organizationId &&
                        (c.ConnectionType == NetworkConnectionType.Staging || c.ConnectionType == NetworkConnectionType.Interchange || c.ConnectionType == NetworkConnectionType.Port))
            .OrderBy(c => c.Name)
            .FirstOrDefaultAsync(cancellationToken);

        // The caller uses the first as the originating layout and the second as the local node.
        return anchor is null ? null : (anchor.LayoutId, anchor.Id);
    }
}
