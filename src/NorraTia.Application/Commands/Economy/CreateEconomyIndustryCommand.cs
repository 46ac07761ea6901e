/*
 * Creates an EconomyIndustry from a command. The validator declares the field rules, and the
 * handler passes every field in order to EconomyIndustry.Create, adds the entity to the context's
 * EconomyIndustries set and saves. On success the new entity's Id is returned in a successful
 * Result. An ArgumentException raised on that path is logged as a warning and returned as a failed
 * Result instead of being thrown.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Economy;
using NorraTia.SharedKernel;
using FluentValidation;

namespace NorraTia.Application.Commands.Economy;

public record CreateEconomyIndustryCommand : ICommand<Result<CreateEconomyIndustryResult>>
{
    public string Name { get; init; } = string.Empty;
    public string IndustryType { get; init; } = string.Empty;
    public Guid? OwnerCorporationId { get; init; }
    public Guid? NearestNodeId { get; init; }
    public decimal Latitude { get; init; }
    public decimal Longitude { get; init; }
    public string CountryCode { get; init; } = string.Empty;
    public string? RegionCode { get; init; }
    public int? FoundedYear { get; init; }
    public int? ClosedYear { get; init; }
    public string ValidFromEra { get; init; } = string.Empty;
    public string? ValidToEra { get; init; }
    public bool IsSynthesized { get; init; }
    public Guid? OrganizationId { get; init; }
}

public record CreateEconomyIndustryResult
{
    public Guid Id { get; init; }
}

public class CreateEconomyIndustryCommandValidator : AbstractValidator<CreateEconomyIndustryCommand>
{
    public CreateEconomyIndustryCommandValidator()
    {
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        RuleFor(x => x.IndustryType).NotEmpty().MaximumLength(100);
        // Both coordinate bounds are inclusive, so exactly 90 or -180 passes.
        RuleFor(x => x.Latitude).InclusiveBetween(-90m, 90m);
        RuleFor(x => x.Longitude).InclusiveBetween(-180m, 180m);
        // Only non-emptiness and a maximum of three characters are enforced, so a single character
        // would also pass.
        RuleFor(x => x.CountryCode).NotEmpty().MaximumLength(3);
        RuleFor(x => x.ValidFromEra).NotEmpty();
        // This rule runs only when both years are present, so an open-ended or undated industry
        // passes, and the guard is what makes FoundedYear!.Value readable here. For example,
        // founded 1900 and closed 1899 fails, while 1900 and 1900 passes.
        RuleFor(x => x.ClosedYear)
            .GreaterThanOrEqualTo(x => x.FoundedYear!.Value)
            .When(x => x.ClosedYear.HasValue && x.FoundedYear.HasValue)
            .WithMessage("ClosedYear cannot precede FoundedYear.");
        // Null passes as not supplied; only an explicit Guid.Empty is rejected.
        RuleFor(x => x.OrganizationId)
            .Must(id => id is null || id != Guid.Empty)
            .WithMessage("OrganizationId, when supplied, must be non-empty.");
    }
}

public class CreateEconomyIndustryCommandHandler : ICommandHandler<CreateEconomyIndustryCommand, Result<CreateEconomyIndustryResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CreateEconomyIndustryCommandHandler> _logger;

    public CreateEconomyIndustryCommandHandler(
        IApplicationDbContext context,
        ILogger<CreateEconomyIndustryCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<CreateEconomyIndustryResult>> HandleAsync(
        CreateEconomyIndustryCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var industry = EconomyIndustry.Create(
                command.Name, command.IndustryType, command.OwnerCorporationId,
                command.NearestNodeId, command.Latitude, command.Longitude,
                command.CountryCode, command.RegionCode, command.FoundedYear,
                command.ClosedYear, command.ValidFromEra, command.ValidToEra,
                command.IsSynthesized, command.OrganizationId);

            _context.EconomyIndustries.Add(industry);
            // The Id that is logged and returned below is read from the entity after this save
            // completes.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created EconomyIndustry {IndustryId} ({Name})", industry.Id, industry.Name);

            return Result<CreateEconomyIndustryResult>.Success(new CreateEconomyIndustryResult { Id = industry.Id });
        }
        catch (ArgumentException ex)
        {
            // Only ArgumentException and its subclasses become a failed Result carrying the
            // exception message; any other exception, including a save failure or cancellation,
            // propagates to the caller.
            _logger.LogWarning(ex, "Invalid CreateEconomyIndustryCommand for {Name}", command.Name);
            return Result<CreateEconomyIndustryResult>.Failure(ex.Message);
        }
    }
}
