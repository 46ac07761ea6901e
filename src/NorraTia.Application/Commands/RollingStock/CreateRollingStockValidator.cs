/*
 * Declares the FluentValidation rules for a create-rolling-stock command. Road name and scale are
 * required and have length caps. Type and condition must be defined enum values. The reporting
 * mark and the free-text fields are checked only when a value is supplied, so leaving them out
 * never fails validation.
 */
using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RollingStock;

/// <summary>
/// Validator for CreateRollingStockCommand
/// </summary>
public class CreateRollingStockValidator : AbstractValidator<CreateRollingStockCommand>
{
    public CreateRollingStockValidator()
    {
        // The reporting mark is optional. When it is null, empty or whitespace, both length rules
        // are skipped and a blank mark passes. A one-character mark such as "A" fails the
        // two-character minimum.
        When(x => !string.IsNullOrWhiteSpace(x.ReportingMark), () =>
        {
            RuleFor(x => x.ReportingMark)
                .MaximumLength(20).WithMessage("Reporting mark cannot exceed 20 characters")
                .MinimumLength(2).WithMessage("Reporting mark must be at least 2 characters");
        });

        RuleFor(x => x.RoadName)
            .NotEmpty().WithMessage("Road name is required")
            .MaximumLength(100).WithMessage("Road name cannot exceed 100 characters");

        RuleFor(x => x.Scale)
            .NotEmpty().WithMessage("Scale is required")
            .MaximumLength(10).WithMessage("Scale cannot exceed 10 characters");

        // IsInEnum rejects integers cast to the enum that match no defined member, for example
        // (RollingStockType)999.
        RuleFor(x => x.Type)
            .IsInEnum().WithMessage("A valid rolling stock type is required");

        RuleFor(x => x.Condition)
            .IsInEnum().WithMessage("A valid condition is required");

        // Null or empty skips the rule. Unlike the reporting mark, a whitespace-only value is
        // still measured against the 255-character cap.
        RuleFor(x => x.RoadNumber)
            .MaximumLength(255).WithMessage("Road number cannot exceed 255 characters")
            .When(x => !string.IsNullOrEmpty(x.RoadNumber));

        RuleFor(x => x.Manufacturer)
            .MaximumLength(100).WithMessage("Manufacturer cannot exceed 100 characters")
            .When(x => !string.IsNullOrEmpty(x.Manufacturer));

        RuleFor(x => x.ModelNumber)
            .MaximumLength(50).WithMessage("Model number cannot exceed 50 characters")
            .When(x => !string.IsNullOrEmpty(x.ModelNumber));

        RuleFor(x => x.Notes)
            .MaximumLength(2000).WithMessage("Notes cannot exceed 2000 characters")
            .When(x => !string.IsNullOrEmpty(x.Notes));
    }
}
