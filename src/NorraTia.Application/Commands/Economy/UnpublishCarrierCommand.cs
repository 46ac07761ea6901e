/*
 * Reverses a carrier's publication to the interchange catalog, with the same checks used for
 * publishing. The handler runs its checks in order and returns early on the first failure: an
 * empty carrier id, a carrier that is missing or soft-deleted, a carrier with no owning
 * organization, and finally a caller the authorization service refuses for that organization. No
 * change is made until every check passes. Then it calls Unpublish, saves the change, logs it and
 * returns the carrier's current state as a PublishCarrierResult.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Services.Economy;
using NorraTia.Domain.Entities.Economy;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Economy;

/// <summary>
/// Roll back a <see cref="PublishCarrierCommand"/> by unpublishing the carrier.
/// </summary>
public record UnpublishCarrierCommand : ICommand<Result<PublishCarrierResult>>
{
    /// <summary>The carrier to unpublish.</summary>
    public Guid CarrierId { get; init; }

    /// <summary>The user performing the unpublish. Used by the handler's authorization check.</summary>
    public Guid ActingUserId { get; init; }
}

/// <summary>
/// The handler repeats the CarrierId check itself, but ActingUserId is checked only here.
/// </summary>
public class UnpublishCarrierCommandValidator : AbstractValidator<UnpublishCarrierCommand>
{
    public UnpublishCarrierCommandValidator()
    {
        RuleFor(x => x.CarrierId).NotEmpty();
        RuleFor(x => x.ActingUserId).NotEmpty();
    }
}

public class UnpublishCarrierCommandHandler
    : ICommandHandler<UnpublishCarrierCommand, Result<PublishCarrierResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IInterchangeAuthorizationService _authz;
    private readonly ILogger<UnpublishCarrierCommandHandler> _logger;

    public UnpublishCarrierCommandHandler(
        IApplicationDbContext context,
        IInterchangeAuthorizationService authz,
        ILogger<UnpublishCarrierCommandHandler> logger)
    {
        _context = context;
        _authz = authz;
        _logger = logger;
    }

    public async Task<Result<PublishCarrierResult>> HandleAsync(
        UnpublishCarrierCommand command,
        CancellationToken cancellationToken = default)
    {
        if (command.CarrierId == Guid.Empty)
        {
            return Result<PublishCarrierResult>.Failure("CarrierId is required.");
        }

        // Ignoring the query filters lets this lookup find carriers in any organization. The
        // authorization call below therefore decides access, and the DeletedAt condition
        // explicitly excludes soft-deleted carriers.
        var carrier = await _context.Carriers
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(c => c.Id == command.CarrierId && c.DeletedAt == null, cancellationToken);

        if (carrier is null)
        {
            return Result<PublishCarrierResult>.Failure($"Carrier {command.CarrierId} not found.");
        }

        // This check must run before the authorization call, because that call reads
        // OrganizationId.Value.
        if (carrier.OrganizationId is null)
        {
            return Result<PublishCarrierResult>.Failure(
                "Only tenant-owned carriers can be unpublished; this is a system/global carrier.");
        }

        // Authorization is checked against the carrier's owning organization, not against an
        // organization taken from the command.
        var allowed = await _authz.CanManageOrgInterchangeAsync(
            command.ActingUserId,
            carrier.OrganizationId.Value,
            cancellationToken);

        if (!allowed)
        {
            return Result<PublishCarrierResult>.Failure(
                "Not authorized to unpublish carriers for this organization.");
        }

        carrier.Unpublish();
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Unpublished Carrier {CarrierId} for org {OrgId}",
            carrier.Id,
            carrier.OrganizationId);

        // The result fields are read back from the carrier after Unpublish, so they show the state
        // Unpublish left rather than fixed values.
        return Result<PublishCarrierResult>.Success(new PublishCarrierResult
        {
            CarrierId = carrier.Id,
            IsPublished = carrier.IsPublished,
            InterchangeAccessPolicy = carrier.InterchangeAccessPolicy.ToString()
        });
    }
}
