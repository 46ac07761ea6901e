using FluentValidation;

namespace NorraTia.Application.Commands.Decoders
{
    /// <summary>
    /// Shared FluentValidation rules for decoder configuration CV inputs.
    /// Used by both create and update commands to keep validation consistent across
    /// the BEMF quick start, full CV form, and company change flows.
    /// </summary>
    internal static class DecoderConfigurationValidationRules
    {
        /// <summary>
        /// Applies 0-255 range validation to each optional BEMF/speed-control byte CV.
        /// CV2 (StartVoltage), CV3 (AccelerationRate), CV4 (DecelerationRate),
        /// CV5 (MaxVoltage), CV6 (MidVoltage) are all 0-255 per NMRA S-9.1.
        /// </summary>
        public static void ApplyVoltageAndRateRules<T>(
            AbstractValidator<T> validator,
            Func<T, int?> startVoltage,
            Func<T, int?> midVoltage,
            Func<T, int?> maxVoltage,
            Func<T, int?> accelerationRate,
            Func<T, int?> decelerationRate)
        {
            // Every field gets the same byte range; only the label in the message differs.
            ApplyByteRule(validator, startVoltage, "Start voltage (CV2)");
            ApplyByteRule(validator, midVoltage, "Mid voltage (CV6)");
            ApplyByteRule(validator, maxVoltage, "Max voltage (CV5)");
            ApplyByteRule(validator, accelerationRate, "Acceleration rate (CV3)");
            ApplyByteRule(validator, decelerationRate, "Deceleration rate (CV4)");
        }

        private static void ApplyByteRule<T>(
            AbstractValidator<T> validator,
            Func<T, int?> selector,
            string fieldName)
        {
            // The rule targets the selector's result, so one generic helper serves any command
            // type that exposes these five nullable fields.
            validator.RuleFor(x => selector(x))
                .InclusiveBetween(0, 255).WithMessage($"{fieldName} must be between 0 and 255")
                .When(x => selector(x).HasValue);
        }
    }
}
