/*
 * Validates and creates a single economy node, then returns its id. The validator checks the
 * command's enums, name, coordinates, country code, start era and optional organization id. The
 * handler passes the command's fields unchanged to EconomyNode.Create, adds the node to the
 * context, saves it, logs it and returns the new id. Any ArgumentException raised inside the try
 * block is logged and returned as a failed Result instead of being thrown.
 */
using FluentValidation;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Economy;

/// <summary>
/// Result of a successful <see cref="CreateEconomyNodeCommand"/>.
/// </summary>
public record CreateEconomyNodeResult
{
    /// <summary>The new node's identifier.</summary>
    public Guid Id { get; init; }
}

/// <summary>
/// Validates <see cref="CreateEconomyNodeCommand"/>.
/// </summary>
public class CreateEconomyNodeCommandValidator : AbstractValidator<CreateEconomyNodeCommand>
{
    public CreateEconomyNodeCommandValidator()
    {
        RuleFor(x => x.Mode).IsInEnum();
        RuleFor(x => x.NodeType).IsInEnum();

        RuleFor(x => x.Name)
            .NotEmpty()
            .MaximumLength(200);

        // Both bounds are inclusive, so the poles (±90) and the antimeridian (±180) pass, while a
        // latitude of 90.5 fails.
        RuleFor(x => x.Latitude)
            .InclusiveBetween(-90m, 90m);

        RuleFor(x => x.Longitude)
            .InclusiveBetween(-180m, 180m);

        // Only the length is capped here, so a two-letter code passes, and the characters
        // themselves are not checked.
        RuleFor(x => x.CountryCode)
            .NotEmpty()
            .MaximumLength(3);

        // ValidToEra, RegionCode and the external-source fields have no rule in this validator.
        RuleFor(x => x.ValidFromEra)
            .NotEmpty();

        // A null value passes, meaning no organization is given. Only an explicitly supplied
        // Guid.Empty is rejected.
        RuleFor(x => x.OrganizationId)
            .Must(id => !id.HasValue || id.Value != Guid.Empty)
            .WithMessage("OrganizationId, when supplied, must be non-empty.");
    }
}

/// <summary>
/// Creates an <see cref="EconomyNode"/> and persists it via
/// <see cref="IApplicationDbContext"/>.
/// </summary>
public class CreateEconomyNodeCommandHandler : ICommandHandler<CreateEconomyNodeCommand, Result<CreateEconomyNodeResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CreateEconomyNodeCommandHandler> _logger;

    public CreateEconomyNodeCommandHandler(
        IApplicationDbContext context,
        ILogger<CreateEconomyNodeCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<CreateEconomyNodeResult>> HandleAsync(
        CreateEconomyNodeCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The handler does no checks of its own, so bad input has to be caught by the
            // validator or rejected by Create.
            var node = EconomyNode.Create(
                mode: command.Mode,
                nodeType: command.NodeType,
                name: command.Name,
                latitude: command.Latitude,
                longitude: command.Longitude,
                countryCode: command.CountryCode,
                regionCode: command.RegionCode,
                validFromEra: command.ValidFromEra,
                validToEra: command.ValidToEra,
                operatingCarrierId: command.OperatingCarrierId,
                externalSourceCode: command.ExternalSourceCode,
                externalSourceId: command.ExternalSourceId,
                isSynthesized: command.IsSynthesized,
                organizationId: command.OrganizationId);

            _context.EconomyNodes.Add(node);
            // The node is stored only here, and its Id and Name are logged and returned only after
            // this save.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created EconomyNode {NodeId} ({Name})",
                node.Id,
                node.Name);

            return Result<CreateEconomyNodeResult>.Success(new CreateEconomyNodeResult { Id = node.Id });
        }
        catch (ArgumentException ex)
        {
            // Only ArgumentException becomes a Failure carrying its message. Any other exception,
            // including cancellation, propagates to the caller.
            _logger.LogWarning(ex, "Invalid CreateEconomyNodeCommand for {Name}", command.Name);
            return Result<CreateEconomyNodeResult>.Failure(ex.Message);
        }
    }
}
