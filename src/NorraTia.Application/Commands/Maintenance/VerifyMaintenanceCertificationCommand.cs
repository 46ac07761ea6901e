using FluentValidation;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Verify if a user has the required certifications to perform maintenance on specific equipment.
/// </summary>
public class VerifyMaintenanceCertificationCommand : ICommand<Result<CertificationStatusDto>>
{
    /// <summary>
    /// Maintenance record ID (contains equipment ID and user ID)
    /// </summary>
    public Guid MaintenanceRecordId { get; init; }

    /// <summary>
    /// User ID to verify certifications for
    /// </summary>
    public Guid UserId { get; init; }
}

/// <summary>
/// Validator for VerifyMaintenanceCertificationCommand.
/// </summary>
public class VerifyMaintenanceCertificationCommandValidator : AbstractValidator<VerifyMaintenanceCertificationCommand>
{
    /// <summary>
    /// These rules only check that both IDs are present. Whether the record and the user exist is
    /// not checked here.
    /// </summary>
    public VerifyMaintenanceCertificationCommandValidator()
    {
        // NotEmpty rejects Guid.Empty, so a default ID fails validation.
        RuleFor(x => x.MaintenanceRecordId)
            .NotEmpty().WithMessage("Maintenance record ID is required");

        // A default, empty user ID also fails, before any certification lookup runs.
        RuleFor(x => x.UserId)
            .NotEmpty().WithMessage("User ID is required");
    }
}
