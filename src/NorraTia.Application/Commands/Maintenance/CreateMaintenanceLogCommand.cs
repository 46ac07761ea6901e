/*
 * Defines the request to log maintenance on a piece of rolling stock and the FluentValidation
 * rules it must pass. Optional numeric fields are checked only when they have a value. The
 * document id list must not repeat an id, and each attachment must parse as an absolute URI.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using FluentValidation;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Command to create a maintenance log entry
/// </summary>
public class CreateMaintenanceLogCommand : ICommand<Result<MaintenanceLogDto>>
{
    public Guid RollingStockId { get; set; }
    public MaintenanceType Type { get; set; }
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// The default is taken when the command object is created, so it is always earlier than the
    /// validation-time check on Date.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.UtcNow;
    public Guid? PerformedById { get; set; }
    public decimal? Cost { get; set; }
    public int? TimeSpentMinutes { get; set; }
    public decimal? OperatingHours { get; set; }
    public string? Notes { get; set; }
    public List<Guid> DocumentIds { get; set; } = new();
    public List<string> Attachments { get; set; } = new();
}

/// <summary>
/// Validator for CreateMaintenanceLogCommand
/// </summary>
public class CreateMaintenanceLogCommandValidator : AbstractValidator<CreateMaintenanceLogCommand>
{
    public CreateMaintenanceLogCommandValidator()
    {
        RuleFor(x => x.RollingStockId)
            .NotEmpty().WithMessage("Rolling stock ID is required");

        RuleFor(x => x.Type)
            .IsInEnum().WithMessage("Valid maintenance type is required");

        RuleFor(x => x.Description)
            .NotEmpty().WithMessage("Description is required")
            .MaximumLength(1000).WithMessage("Description must not exceed 1000 characters");

        // The comparison uses the clock at validation time, so a date even slightly ahead of it is
        // rejected.
        RuleFor(x => x.Date)
            .LessThanOrEqualTo(x => DateTime.UtcNow).WithMessage("Maintenance date cannot be in the future");

        // Null Cost skips the rule, while 0 passes and -0.01 fails.
        RuleFor(x => x.Cost)
            .GreaterThanOrEqualTo(0).When(x => x.Cost.HasValue)
            .WithMessage("Cost must be non-negative");

        // Zero minutes fails here because the bound is strictly greater than 0, unlike Cost and
        // OperatingHours.
        RuleFor(x => x.TimeSpentMinutes)
            .GreaterThan(0).When(x => x.TimeSpentMinutes.HasValue)
            .WithMessage("Time spent must be positive");

        RuleFor(x => x.OperatingHours)
            .GreaterThanOrEqualTo(0).When(x => x.OperatingHours.HasValue)
            .WithMessage("Operating hours must be non-negative");

        RuleFor(x => x.Notes)
            .MaximumLength(2000).When(x => !string.IsNullOrEmpty(x.Notes))
            .WithMessage("Notes must not exceed 2000 characters");

        // An empty list passes because it has no duplicates.
        RuleFor(x => x.DocumentIds)
            .Must(HaveUniqueIds)
            .WithMessage("Duplicate document identifiers are not allowed");

        RuleForEach(x => x.Attachments)
            .NotEmpty().WithMessage("Attachment URL cannot be empty")
            .Must(BeValidUrl).WithMessage("Attachment must be a valid URL");
    }

    private static bool BeValidUrl(string url) => Uri.TryCreate(url, UriKind.Absolute, out _);

    /// <summary>
    /// For ids a, b and a, Distinct yields 2 against a count of 3, so the rule fails.
    /// </summary>
    private static bool HaveUniqueIds(List<Guid> ids) => ids.Distinct().Count() == ids.Count;
}
