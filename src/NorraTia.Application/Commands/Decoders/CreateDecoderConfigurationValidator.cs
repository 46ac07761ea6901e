/*
 * Declares the FluentValidation rules for creating a decoder configuration. Both ids must be
 * non-empty, and each optional numeric field is range-checked only when it has a value. Voltage
 * and rate limits come from a shared rule helper, and the two name strings are capped at 200
 * characters.
 */
using FluentValidation;

namespace NorraTia.Application.Commands.Decoders;

public class CreateDecoderConfigurationValidator : AbstractValidator<CreateDecoderConfigurationCommand>
{
    public CreateDecoderConfigurationValidator()
    {
        RuleFor(x => x.OrganizationId)
            .NotEmpty().WithMessage("Organization ID is required");

        RuleFor(x => x.RollingStockId)
            .NotEmpty().WithMessage("Rolling stock ID is required");

        // DCC Address
        RuleFor(x => x.PrimaryAddress!.Value)
            .InclusiveBetween(1, 127).WithMessage("Primary address (CV1) must be between 1 and 127")
            .When(x => x.PrimaryAddress.HasValue);

        // The lower bound of 128 keeps extended addresses clear of the primary range of 1 to 127.
        // No rule ties either address to UseLongAddress.
        RuleFor(x => x.ExtendedAddress!.Value)
            .InclusiveBetween(128, 9999).WithMessage("Extended address (CV17-18) must be between 128 and 9999")
            .When(x => x.ExtendedAddress.HasValue);

        // The When clause stops the ! dereference from running on null, so an omitted
        // ManufacturerId is skipped instead of failing.
        RuleFor(x => x.ManufacturerId!.Value)
            .InclusiveBetween(0, 255).WithMessage("Manufacturer ID (CV8) must be between 0 and 255")
            .When(x => x.ManufacturerId.HasValue);

        RuleFor(x => x.DecoderVersion!.Value)
            .InclusiveBetween(0, 255).WithMessage("Decoder version (CV7) must be between 0 and 255")
            .When(x => x.DecoderVersion.HasValue);

        // Voltage values and acceleration/deceleration rate ranges
        DecoderConfigurationValidationRules.ApplyVoltageAndRateRules(
            this,
            c => c.StartVoltage, c => c.MidVoltage, c => c.MaxVoltage,
            c => c.AccelerationRate, c => c.DecelerationRate);

        // String lengths
        RuleFor(x => x.DecoderFamily)
            .MaximumLength(200).WithMessage("Decoder family cannot exceed 200 characters");

        // MaximumLength accepts null, so omitted family and model names pass.
        RuleFor(x => x.DecoderModel)
            .MaximumLength(200).WithMessage("Decoder model cannot exceed 200 characters");
    }
}
