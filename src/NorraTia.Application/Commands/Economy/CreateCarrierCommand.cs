using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using System.Collections.Generic;
using System.Text.Json;
using FluentValidation;

namespace NorraTia.Application.Commands.Economy;

/// <summary>
/// Create a new NPC Carrier.
/// </summary>
public record CreateCarrierCommand : ICommand<Result<CreateCarrierResult>>
{
    /// <summary>Display name (required).</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Reporting mark.</summary>
    public string? ReportingMark { get; init; }

    /// <summary>IATA code.</summary>
    public string? IataCode { get; init; }

    /// <summary>IMO code.</summary>
    public string? ImoCode { get; init; }

    /// <summary>Service modes operated.</summary>
    public IReadOnlyList<EconomyMode> ModesOperated { get; init; } = [];

    /// <summary>Founding year.</summary>
    public int? FoundedYear { get; init; }

    /// <summary>Dissolution year; null if active.</summary>
    public int? DissolvedYear { get; init; }

    /// <summary>Parent corporation id; null when independent.</summary>
    public Guid? ParentCorporationId { get; init; }

    /// <summary>Backing organization id.</summary>
    public Guid? OrganizationId { get; init; }
}

/// <summary>
/// Result of creating a Carrier
/// </summary>
public record CreateCarrierResult
{
    public Guid Id { get; init; }
}

public class CreateCarrierCommandValidator : AbstractValidator<CreateCarrierCommand>
{
    public CreateCarrierCommandValidator()
    {
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        // Mirrored in the handler, which repeats this check itself.
        RuleFor(x => x.ModesOperated)
            .NotEmpty().WithMessage("At least one operated mode is required.");
        // Rejects numeric values that are not defined members of the enum.
        RuleForEach(x => x.ModesOperated).IsInEnum();
        // Checked only when both years are given; equal years pass, so a carrier may dissolve in
        // its founding year.
        RuleFor(x => x.DissolvedYear)
            .GreaterThanOrEqualTo(x => x.FoundedYear!.Value)
            .When(x => x.DissolvedYear.HasValue && x.FoundedYear.HasValue)
            .WithMessage("DissolvedYear cannot precede FoundedYear.");
        // A null id is allowed, but a supplied id of all zeros is rejected.
        RuleFor(x => x.OrganizationId)
            .Must(id => !id.HasValue || id.Value != Guid.Empty)
            .WithMessage("OrganizationId, when supplied, must be non-empty.");
    }
}
