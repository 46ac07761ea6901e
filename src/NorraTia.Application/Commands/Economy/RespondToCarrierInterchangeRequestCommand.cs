/*
 * Records an owner organization's decision on a pending carrier interchange request. The handler
 * loads the request, checks that it is still pending and that the acting user may manage the
 * publishing organization, and then either denies it and saves, or approves it and materializes
 * the interchange inside a transaction. Before approval, a layout is looked up from the published
 * carrier, falling back to the owner organization's earliest active network connection. The result
 * reports the request's status and, on approval, the ids returned by materialization.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Economy;
using NorraTia.Application.Common;
using NorraTia.Application.Services.Economy;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Economy;

public record RespondToCarrierInterchangeRequestCommand : ICommand<Result<RespondToCarrierInterchangeRequestResult>>
{
    public Guid RequestId { get; init; }
    public InterchangeRequestDecision Decision { get; init; }

    /// <summary>
    /// Optional explicit requester carrier override, passed to materialization on approval.
    /// </summary>
    public Guid? RequesterCarrierId { get; init; }

    /// <summary>
    /// Checked by the authorization service, and passed as a string to Deny, Approve and the
    /// materializer as the acting party.
    /// </summary>
    public Guid ActingUserId { get; init; }
}

/// <summary>
/// CarrierInterchangeId and InterchangeAgreementId stay null when the request is denied.
/// </summary>
public record RespondToCarrierInterchangeRequestResult
{
    public Guid RequestId { get; init; }
    public string Status { get; init; } = string.Empty;
    public Guid? CarrierInterchangeId { get; init; }
    public Guid? InterchangeAgreementId { get; init; }
}

public class RespondToCarrierInterchangeRequestCommandValidator : AbstractValidator<RespondToCarrierInterchangeRequestCommand>
{
    public RespondToCarrierInterchangeRequestCommandValidator()
    {
        RuleFor(x => x.RequestId).NotEmpty();
        RuleFor(x => x.ActingUserId).NotEmpty();
        // IsInEnum rejects undefined numeric values only; the handler treats any defined value
        // other than Deny as approval.
        RuleFor(x => x.Decision).IsInEnum();
    }
}

public class RespondToCarrierInterchangeRequestCommandHandler : ICommandHandler<RespondToCarrierInterchangeRequestCommand, Result<RespondToCarrierInterchangeRequestResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IInterchangeAuthorizationService _authz;
    private readonly IInterchangeMaterializer _materializer;
    private readonly ILogger<RespondToCarrierInterchangeRequestCommandHandler> _logger;

    public RespondToCarrierInterchangeRequestCommandHandler(
        IApplicationDbContext context,
        IInterchangeAuthorizationService authz,
        IInterchangeMaterializer materializer,
        ILogger<RespondToCarrierInterchangeRequestCommandHandler> logger)
    {
        _context = context;
        _authz = authz;
        _materializer = materializer;
        _logger = logger;
    }

    public async Task<Result<RespondToCarrierInterchangeRequestResult>> HandleAsync(
        RespondToCarrierInterchangeRequestCommand command,
        CancellationToken cancellationToken = default)
    {
        // Guards the handler when it is called without the validator; otherwise an empty id would
        // only surface as a not-found failure.
        if (command.RequestId == Guid.Empty)
        {
            return Result<RespondToCarrierInterchangeRequestResult>.Failure("RequestId is required.");
        }

        // Soft-deleted requests (DeletedAt set) are reported as not found.
        var request = await _context
            .Set<CarrierInterchangeRequest>()
            .FirstOrDefaultAsync(r => r.Id == command.RequestId && r.DeletedAt == null, cancellationToken);

        if (request is null)
        {
            return Result<RespondToCarrierInterchangeRequestResult>.Failure($"Interchange request {command.RequestId} not found.");
        }

        // Status is stored as a string and compared with the enum name, so an approved or denied
        // request is refused and each request is decided once.
        if (request.Status != CarrierInterchangeRequestStatus.Pending.ToString())
        {
            return Result<RespondToCarrierInterchangeRequestResult>.Failure($"Request is already resolved ({request.Status}).");
        }

        // Owner authorization — only the carrier publisher's org can decide.
        var canRespond = await _authz.CanManageOrgInterchangeAsync(
            command.ActingUserId,
            request.PublishedCarrierOwnerOrganizationId,
            cancellationToken);

        if (!canRespond)
        {
            return Result<RespondToCarrierInterchangeRequestResult>.Failure(
                "Not authorized to respond to interchange requests for this organization.");
        }

        // Denial saves only the status change, with no transaction and no materialization.
        if (command.Decision == InterchangeRequestDecision.Deny)
        {
            request.Deny(command.ActingUserId.ToString());
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Denied interchange request {RequestId}",
                request.Id);

            return Result<RespondToCarrierInterchangeRequestResult>.Success(new RespondToCarrierInterchangeRequestResult
            {
                RequestId = request.Id,
                Status = request.Status
            });
        }

        // Approve path — resolve the published carrier's owner layout.
        var ownerLayoutId = await ResolveOwnerLayoutAsync(
            request.PublishedCarrierId,
            request.PublishedCarrierOwnerOrganizationId,
            cancellationToken);

        // Assigned inside the lambda, so it stays null if the transaction body never reaches the
        // materializer call.
        Result<InterchangeMaterializationResult>? materialized = null;
        await _context.ExecuteInTransactionAsync(async ct =>
        {
            // The approval lives only on the tracked entity until the SaveChangesAsync below. If
            // materialization fails, this call never saves it, but the in-memory entity still
            // shows Approved.
            request.Approve(command.ActingUserId.ToString());

            materialized = await _materializer.MaterializeAsync(
                ownerOrganizationId: request.PublishedCarrierOwnerOrganizationId,
                requesterOrganizationId: request.RequestingOrganizationId,
                publishedCarrierId: request.PublishedCarrierId,
                requesterCarrierId: command.RequesterCarrierId,
                requestedNodeId: request.RequestedNodeId,
                playerLayoutIdOfOwnerCarrier: ownerLayoutId,
                actingUserId: command.ActingUserId.ToString(),
                cancellationToken: ct);

            if (materialized.IsSuccess)
            {
                await _context.SaveChangesAsync(ct);
            }
        }, cancellationToken);

        // Covers both a missing result and a failed one, preferring the materializer's own error
        // text.
        if (materialized is null || !materialized.IsSuccess)
        {
            return Result<RespondToCarrierInterchangeRequestResult>.Failure(
                materialized?.Error ?? "Failed to materialize interchange on approval.");
        }

        _logger.LogInformation(
            "Approved interchange request {RequestId}; materialized interchange {InterchangeId} (created={Created})",
            request.Id, materialized.Value.CarrierInterchangeId, materialized.Value.Created);

        return Result<RespondToCarrierInterchangeRequestResult>.Success(new RespondToCarrierInterchangeRequestResult
        {
            RequestId = request.Id,
            Status = request.Status,
            CarrierInterchangeId = materialized.Value.CarrierInterchangeId,
            InterchangeAgreementId = materialized.Value.InterchangeAgreementId
        });
    }

    /// <summary>
    /// Finds a layout for the published carrier. The carrier's own PlayerLayoutId is used when it
    /// is set and non-empty. Otherwise the layout of the owner organization's oldest active,
    /// undeleted network connection is used, and otherwise Guid.Empty.
    /// </summary>
    private async Task<Guid> ResolveOwnerLayoutAsync(
        Guid publishedCarrierId,
        Guid ownerOrg,
        CancellationToken cancellationToken)
    {
        var publishedCarrier = await _context.Carriers
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(c => c.Id == publishedCarrierId, cancellationToken);

        // The pattern rejects a missing carrier and a null PlayerLayoutId, and the explicit check
        // rejects Guid.Empty. For example, a carrier whose layout id is Guid.Empty falls through
        // to the connection lookup.
        if (publishedCarrier?.PlayerLayoutId is { } layoutId && layoutId != Guid.Empty)
        {
            return layoutId;
        }

        var anyConnection = await _context
            .Set<LayoutNetworkConnection>()
            .IgnoreQueryFilters()
            .Where(c => c.DeletedAt == null && c.OrganizationId == ownerOrg && c.IsActive)
            .OrderBy(c => c.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        return anyConnection?.LayoutId ?? Guid.Empty;
    }
}
