namespace NorraTia.Application.Commands.Economy;

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Services.Economy;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

/// <summary>
/// Submit a non-owning org's intent to haul a published carrier on one of
/// their own nodes. The carrier OWNER controls
/// <c>InterchangeAccessPolicy</c>:
///
/// <list type="bullet">
///   <item><description>
///     <b>Open</b> — we auto-establish: create LayoutNetworkConnection via
///     <see cref="IInterchangeMaterializer"/>, wire Carrier.CurrentLayoutNetworkConnectionId,
///     and write Established CarrierInterchange + InterchangeAgreement. Return
///     <c>Status = "Established"</c>.
///   </description></item>
///   <item><description>
///     Any other policy — Create the pending <see cref="CarrierInterchangeRequest"/>
///     and return its status. Owner's queue picks it up.
///   </description></item>
/// </list>
///
/// WHY a single command now handles both policies (vs. spawning the
/// materializer from <see cref="ApproveCarrierInterchangeRequestCommand"/>
/// when the bot later enables Open policy on a previously-RequestOnly
/// carrier): "Open" at read time means "system MAY auto-establish whenever
/// a non-owning org submits," NOT "every submission was historically
/// auto-established." Existing Pending requests stay Pending until the
/// owner explicitly approves — no silent retroactive resolution.
/// </summary>
public class SubmitCarrierInterchangeRequestCommandHandler
    : ICommandHandler<SubmitCarrierInterchangeRequestCommand, Result<SubmitCarrierInterchangeRequestResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IInterchangeMaterializer _materializer;
    private readonly ILogger<SubmitCarrierInterchangeRequestCommandHandler> _logger;

    public SubmitCarrierInterchangeRequestCommandHandler(
        IApplicationDbContext context,
        IInterchangeMaterializer materializer,
        ILogger<SubmitCarrierInterchangeRequestCommandHandler> logger)
    {
        _context = context;
        _materializer = materializer;
        _logger = logger;
    }

    public async Task<Result<SubmitCarrierInterchangeRequestResult>> HandleAsync(
        SubmitCarrierInterchangeRequestCommand command,
        CancellationToken cancellationToken = default)
    {
        // Guid.Empty is treated as "not supplied"; each id is checked on its own so the failure
        // names the first missing field.
        if (command.PublishedCarrierId == Guid.Empty)
        {
            return Result<SubmitCarrierInterchangeRequestResult>.Failure(
                "PublishedCarrierId is required.");
        }
        if (command.RequestedNodeId == Guid.Empty)
        {
            return Result<SubmitCarrierInterchangeRequestResult>.Failure(
                "RequestedNodeId is required.");
        }
        if (command.RequesterOrganizationId == Guid.Empty)
        {
            return Result<SubmitCarrierInterchangeRequestResult>.Failure(
                "RequesterOrganizationId is required.");
        }

        // Global query filters are bypassed so a carrier owned by another organisation is still
        // found; soft-deleted rows are excluded by hand since the filter no longer does it.
        var carrier = await _context.Carriers
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(c => c.Id == command.PublishedCarrierId
                                      && c.DeletedAt == null, cancellationToken);
        if (carrier is null)
        {
            return Result<SubmitCarrierInterchangeRequestResult>.Failure(
                $"Carrier {command.PublishedCarrierId} not found.");
        }

        // An unpublished carrier is refused even when it exists, so only carriers the owner chose
        // to publish can be requested.
        if (!carrier.IsPublished)
        {
            return Result<SubmitCarrierInterchangeRequestResult>.Failure(
                "Carrier is not published; it cannot be requested for interchange.");
        }

        // OwnerResolution: prefer Carrier.OrganizationId (canonical).
        // Curated global / system-shared carriers (OrganizationId == null) require
        // a real owner before a connection can anchor against them; refuse here.
        if (carrier.OrganizationId is not { } ownerOrg)
        {
            return Result<SubmitCarrierInterchangeRequestResult>.Failure(
                "A system/global carrier cannot be a published interchange counterparty.");
        }
        // Compared after the null-owner check, so a requester can never be matched against a null
        // owner.
        if (ownerOrg == command.RequesterOrganizationId)
        {
            return Result<SubmitCarrierInterchangeRequestResult>.Failure(
                "Cannot request interchange with your own carrier.");
        }

        // ----- INTERCHANGE-ACCESS-POLICY ROUTING -----
        if (carrier.InterchangeAccessPolicy == InterchangeAccessPolicy.Open)
        {
            // Open: owner has consented to automatic establishment. Auto-establish
            // here — no pending row, no human in the loop.
            var ownerLayout = await ResolveOwnerLayoutAsync(
                carrier, ownerOrg, cancellationToken);

            // Only the Open policy reaches here; the owner layout may be Guid.Empty when no anchor
            // or active connection exists, and the materializer receives it as is.
            var materialized = await _materializer.MaterializeAsync(
                ownerOrganizationId: ownerOrg,
                requesterOrganizationId: command.RequesterOrganizationId,
                publishedCarrierId: carrier.Id,
                requesterCarrierId: command.RequesterCarrierId,
                requestedNodeId: command.RequestedNodeId,
                playerLayoutIdOfOwnerCarrier: ownerLayout,
                actingUserId: command.ActingUserId.ToString(),
                cancellationToken: cancellationToken);
            // On failure nothing is saved, so tracked changes from a partial materialization are
            // never persisted by this handler.
            if (!materialized.IsSuccess)
            {
                return Result<SubmitCarrierInterchangeRequestResult>.Failure(materialized.Error);
            }

            // Materializer mutated the context (Carrier.CurrentLayoutNetworkConnectionId,
            // LayoutNetworkConnection, CarrierInterchange, InterchangeAgreement) —
            // persist BEFORE returning so the result reflects DB state.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Auto-established Open interchange: requester {RequesterOrg} ↔ carrier {CarrierId} at node {NodeId} (created={Created})",
                command.RequesterOrganizationId, carrier.Id, command.RequestedNodeId, materialized.Value.Created);

            // RequestId stays unset on this path; callers tell the two outcomes apart by
            // AutoEstablished.
            return Result<SubmitCarrierInterchangeRequestResult>.Success(
                new SubmitCarrierInterchangeRequestResult
                {
                    AutoEstablished = true,
                    CarrierInterchangeId = materialized.Value.CarrierInterchangeId,
                    InterchangeAgreementId = materialized.Value.InterchangeAgreementId,
                    Status = "Established",
                });
        }

        // Pending approval — matches pre-policy behavior bit-for-bit.
        var request = CarrierInterchangeRequest.Create(
            publishedCarrierId: carrier.Id,
            publishedCarrierOwnerOrganizationId: ownerOrg,
            requestingOrganizationId: command.RequesterOrganizationId,
            requestedNodeId: command.RequestedNodeId);

        // Every non-Open policy lands here, including any policy value added later, so new
        // policies default to needing owner approval.
        _context.Set<CarrierInterchangeRequest>().Add(request);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Created Pending interchange request {RequestId}: requester {RequesterOrg} → carrier {CarrierId}",
            request.Id, command.RequesterOrganizationId, carrier.Id);

        // Status is taken from the created request rather than a literal, so it follows whatever
        // CarrierInterchangeRequest.Create sets.
        return Result<SubmitCarrierInterchangeRequestResult>.Success(
            new SubmitCarrierInterchangeRequestResult
            {
                AutoEstablished = false,
                RequestId = request.Id,
                Status = request.Status,
            });
    }

    /// <summary>
    /// Resolves the layout the owner is anchoring the new connection against.
    /// Prefers the carrier's current anchor; falls back to the owner's
    /// earliest-created active LayoutNetworkConnection.
    /// Returns <see cref="Guid.Empty"/> if no candidate exists.
    /// </summary>
    private async Task<Guid> ResolveOwnerLayoutAsync(
        Carrier carrier, Guid ownerOrg, CancellationToken cancellationToken)
    {
        // A carrier anchor equal to Guid.Empty counts as absent, so the fallback query still runs.
        if (carrier.PlayerLayoutId is { } carrierLayout && carrierLayout != Guid.Empty)
        {
            return carrierLayout;
        }

        // Ordering by CreatedAt makes the choice stable: with two active connections created at
        // 09:00 and 10:00, the 09:00 one wins.
        var fallback = await _context.Set<LayoutNetworkConnection>()
            .IgnoreQueryFilters()
            .Where(c => c.DeletedAt == null && c.OrganizationId == ownerOrg && c.IsActive)
            .OrderBy(c => c.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        // A connection found with a null LayoutId also yields Guid.Empty.
        return fallback?.LayoutId ?? Guid.Empty;
    }
}
