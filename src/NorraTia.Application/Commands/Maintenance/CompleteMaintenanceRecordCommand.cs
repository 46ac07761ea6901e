/*
 * Defines the input for marking a maintenance record complete, and a validator that requires the
 * record id and checks the cost and notes only when they are supplied.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.Domain.Entities.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Command to complete a maintenance record (mark as completed with cost and notes)
/// </summary>
public class CompleteMaintenanceRecordCommand : ICommand<Result<MaintenanceRecordDto>>
{
    public Guid RecordId { get; init; }
    /// <summary>
    /// Null means no cost is given; when present it must be zero or more.
    /// </summary>
    public decimal? ActualCost { get; init; }
    public string? TechnicianNotes { get; init; }
    /// <summary>
    /// NextDueDate, PartsUsed and PerformedBy have no validation rules here.
    /// </summary>
    public DateTime? NextDueDate { get; init; }
    public string? PartsUsed { get; init; }
    public Guid? PerformedBy { get; init; }
}

/// <summary>
/// Validator for CompleteMaintenanceRecordCommand
/// </summary>
public class CompleteMaintenanceRecordCommandValidator : AbstractValidator<CompleteMaintenanceRecordCommand>
{
    public CompleteMaintenanceRecordCommandValidator()
    {
        RuleFor(x => x.RecordId)
            .NotEmpty().WithMessage("Record ID is required");

        // The rule applies only when a cost is supplied, so null passes; 0 passes and -5 fails.
        When(x => x.ActualCost.HasValue, () =>
        {
            RuleFor(x => x.ActualCost)
                .GreaterThanOrEqualTo(0).WithMessage("Actual cost must be non-negative");
        });

        // Null or empty notes skip the check; otherwise a 2001-character value fails and 2000
        // passes.
        When(x => !string.IsNullOrEmpty(x.TechnicianNotes), () =>
        {
            RuleFor(x => x.TechnicianNotes)
                .MaximumLength(2000).WithMessage("Technician notes must not exceed 2000 characters");
        });
    }
}
