/*
 * Validates an update to a rolling stock item. The Id is always required. Every other rule sits
 * inside a When block, so a field left null or empty skips its checks entirely and passes. A field
 * that is supplied is checked for length limits, a defined enum value, a positive dimension or
 * weight, a non-negative price, or a date within bounds. Rules are registered once in the
 * constructor, and FluentValidation applies all of them on each validation, reporting every
 * failing rule with its message.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using FluentValidation;

namespace NorraTia.Application.Commands.RollingStock;

// UpdateRollingStockCommand stands in UpdateRollingStockCommand.cs (the fuller form its handler takes).

/// <summary>
/// Validator for UpdateRollingStockCommand
/// </summary>
public class UpdateRollingStockValidator : AbstractValidator<UpdateRollingStockCommand>
{
    /// <summary>
    /// Builds the rule set once per validator instance; the lambdas inside When are evaluated per
    /// validated command.
    /// </summary>
    public UpdateRollingStockValidator()
    {
        // NotEmpty fails on null, on an empty or whitespace string, and on the type's default
        // value.
        RuleFor(x => x.Id)
            .NotEmpty().WithMessage("Rolling stock ID is required");

        // Basic Information validation
        When(x => !string.IsNullOrEmpty(x.ReportingMark), () =>
        {
            // Runs only for a non-empty mark, so "A" fails the minimum, "AB" passes, and an
            // omitted mark is never checked.
            RuleFor(x => x.ReportingMark)
                .MaximumLength(20).WithMessage("Reporting mark cannot exceed 20 characters")
                .MinimumLength(2).WithMessage("Reporting mark must be at least 2 characters");
        });

        When(x => !string.IsNullOrEmpty(x.RoadName), () =>
        {
            RuleFor(x => x.RoadName)
                .MaximumLength(100).WithMessage("Road name cannot exceed 100 characters")
                .MinimumLength(1).WithMessage("Road name cannot be empty");
        });

        When(x => !string.IsNullOrEmpty(x.Scale), () =>
        {
            RuleFor(x => x.Scale)
                .MaximumLength(10).WithMessage("Scale cannot exceed 10 characters")
                .MinimumLength(1).WithMessage("Scale cannot be empty");
        });

        When(x => x.Type.HasValue, () =>
        {
            // IsInEnum fails for a numeric value that matches no defined member of the enum.
            RuleFor(x => x.Type)
                .IsInEnum().WithMessage("A valid rolling stock type is required");
        });

        // Condition validation
        When(x => x.Condition.HasValue, () =>
        {
            RuleFor(x => x.Condition)
                .IsInEnum().WithMessage("A valid condition is required");
        });

        // Product Information validation
        When(x => !string.IsNullOrEmpty(x.RoadNumber), () =>
        {
            RuleFor(x => x.RoadNumber)
                .MaximumLength(255).WithMessage("Road number cannot exceed 255 characters");
        });

        When(x => !string.IsNullOrEmpty(x.Manufacturer), () =>
        {
            RuleFor(x => x.Manufacturer)
                .MaximumLength(100).WithMessage("Manufacturer cannot exceed 100 characters");
        });

        When(x => !string.IsNullOrEmpty(x.ModelNumber), () =>
        {
            RuleFor(x => x.ModelNumber)
                .MaximumLength(50).WithMessage("Model number cannot exceed 50 characters");
        });

        When(x => !string.IsNullOrEmpty(x.ManufacturerSku), () =>
        {
            RuleFor(x => x.ManufacturerSku)
                .MaximumLength(50).WithMessage("Manufacturer SKU cannot exceed 50 characters");
        });

        When(x => x.YearManufactured.HasValue, () =>
        {
            // The upper bound is computed once, when the constructor runs, unlike the
            // purchase-date cutoff below. An instance built in year Y accepts years from 1801
            // through Y + 2; 1800 itself is rejected.
            RuleFor(x => x.YearManufactured)
                .GreaterThan(1800).WithMessage("Year manufactured must be after 1800")
                .LessThanOrEqualTo(DateTime.UtcNow.Year + 2).WithMessage("Year manufactured cannot be more than 2 years in the future");
        });

        // Dimensions & Weight validation
        When(x => x.Length.HasValue, () =>
        {
            // GreaterThan(0) rejects zero as well as negatives, so a supplied dimension must be
            // strictly positive.
            RuleFor(x => x.Length)
                .GreaterThan(0).WithMessage("Length must be positive");
        });

        When(x => x.Width.HasValue, () =>
        {
            RuleFor(x => x.Width)
                .GreaterThan(0).WithMessage("Width must be positive");
        });

        When(x => x.Height.HasValue, () =>
        {
            RuleFor(x => x.Height)
                .GreaterThan(0).WithMessage("Height must be positive");
        });

        When(x => x.Weight.HasValue, () =>
        {
            RuleFor(x => x.Weight)
                .GreaterThan(0).WithMessage("Weight must be positive");
        });

        // Acquisition validation
        When(x => x.PurchasePrice.HasValue, () =>
        {
            // Zero is accepted here, unlike the dimension and weight rules above.
            RuleFor(x => x.PurchasePrice)
                .GreaterThanOrEqualTo(0).WithMessage("Purchase price cannot be negative");
        });

        When(x => x.PurchaseDate.HasValue, () =>
        {
            // DateTime.UtcNow is read on each validation, so the "future" cutoff advances for a
            // reused instance.
            RuleFor(x => x.PurchaseDate)
                .LessThanOrEqualTo(x => DateTime.UtcNow).WithMessage("Purchase date cannot be in the future");
        });

        // Notes validation
        When(x => !string.IsNullOrEmpty(x.Notes), () =>
        {
            // A null or empty value skips this rule, so only supplied notes longer than 2000
            // characters fail.
            RuleFor(x => x.Notes)
                .MaximumLength(2000).WithMessage("Notes cannot exceed 2000 characters");
        });

        // DCC validation
        When(x => !string.IsNullOrEmpty(x.DccAddress), () =>
        {
            // Only the length is checked, so any text of up to 10 characters passes.
            RuleFor(x => x.DccAddress)
                .MaximumLength(10).WithMessage("DCC address cannot exceed 10 characters");
        });
    }
}
