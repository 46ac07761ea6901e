using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Services.Economy;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Economy;

/// <summary>
/// Publish an org-owned carrier to the cross-organization interchange catalog.
/// </summary>
public record PublishCarrierCommand : ICommand<Result<PublishCarrierResult>>
{
    /// <summary>The carrier to publish. Must be a tenant-owned carrier in the caller's org.</summary>
    public Guid CarrierId { get; init; }

    /// <summary>
    /// The interchange access policy as a string: "Open" or "ApprovalRequired".
    /// </summary>
    public string InterchangeAccessPolicy { get; init; } = "Open";

    /// <summary>The user performing the publish. Used by the handler's authorization check.</summary>
    public Guid ActingUserId { get; init; }
}

/// <summary>
/// Result of a <see cref="PublishCarrierCommand"/> invocation.
/// </summary>
public record PublishCarrierResult
{
    public Guid CarrierId { get; init; }

    public bool IsPublished { get; init; }

    public string InterchangeAccessPolicy { get; init; } = string.Empty;
}

/// <summary>
/// FluentValidation rules for <see cref="PublishCarrierCommand"/>.
/// </summary>
public class PublishCarrierCommandValidator : AbstractValidator<PublishCarrierCommand>
{
    public PublishCarrierCommandValidator()
    {
        RuleFor(x => x.CarrierId).NotEmpty();
        RuleFor(x => x.ActingUserId).NotEmpty();
        RuleFor(x => x.InterchangeAccessPolicy)
            .Must(p => Enum.TryParse<InterchangeAccessPolicy>(p, out _))
            .WithMessage("InterchangeAccessPolicy must be 'Open' or 'ApprovalRequired'.");
    }
}

/// <summary>
/// Apply <see cref="PublishCarrierCommand"/>: authorize the caller, then delegate
/// to <see cref="Carrier.Publish(InterchangeAccessPolicy)"/> and persist.
/// </summary>
public class PublishCarrierCommandHandler
    : ICommandHandler<PublishCarrierCommand, Result<PublishCarrierResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IInterchangeAuthorizationService _authz;
    private readonly ILogger<PublishCarrierCommandHandler> _logger;

    public PublishCarrierCommandHandler(
        IApplicationDbContext context,
        IInterchangeAuthorizationService authz,
        ILogger<PublishCarrierCommandHandler> logger)
    {
        _context = context;
        _authz = authz;
        _logger = logger;
    }

    public async Task<Result<PublishCarrierResult>> HandleAsync(
        PublishCarrierCommand command,
        CancellationToken cancellationToken = default)
    {
        // This repeats the validator's check so the handler still fails cleanly when it is invoked
        // without validation running first.
        if (command.CarrierId == Guid.Empty)
        {
            return Result<PublishCarrierResult>.Failure("CarrierId is required.");
        }

        // The policy must be parsed again because the command carries it as a string and the
        // validator keeps no parse result.
        if (!Enum.TryParse<InterchangeAccessPolicy>(
                command.InterchangeAccessPolicy,
                out var policy))
        {
            return Result<PublishCarrierResult>.Failure(
                "InterchangeAccessPolicy must be 'Open' or 'ApprovalRequired'.");
        }

        // Bypass the tenant Global Query Filter: the caller is allowed to publish
        // carriers in other orgs only when the authz service explicitly allows it.
        var carrier = await _context.Carriers
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(c => c.Id == command.CarrierId && c.DeletedAt == null, cancellationToken);

        // A missing carrier and a soft-deleted carrier give the same message.
        if (carrier is null)
        {
            return Result<PublishCarrierResult>.Failure($"Carrier {command.CarrierId} not found.");
        }

        // A carrier without an organization has no owner to authorize against, so it is refused
        // before the authorization call.
        if (carrier.OrganizationId is null)
        {
            return Result<PublishCarrierResult>.Failure(
                "Only tenant-owned carriers can be published; this is a system/global carrier.");
        }

        // Authorization is checked against the organization stored on the carrier, not one
        // supplied by the caller. That is why this step must follow the lookup.
        var allowed = await _authz.CanManageOrgInterchangeAsync(
            command.ActingUserId,
            carrier.OrganizationId.Value,
            cancellationToken);

        if (!allowed)
        {
            return Result<PublishCarrierResult>.Failure(
                "Not authorized to publish carriers for this organization.");
        }

        // The entity changes only after authorization succeeds. Every earlier return leaves no
        // tracked change to be saved.
        carrier.Publish(policy);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Published Carrier {CarrierId} for org {OrgId} with policy {Policy}",
            carrier.Id,
            carrier.OrganizationId,
            policy);

        // Values are read back from the entity after Publish, so the result reflects what the
        // domain method actually set rather than the requested policy.
        return Result<PublishCarrierResult>.Success(new PublishCarrierResult
        {
            CarrierId = carrier.Id,
            IsPublished = carrier.IsPublished,
            InterchangeAccessPolicy = carrier.InterchangeAccessPolicy.ToString()
        });
    }
}
