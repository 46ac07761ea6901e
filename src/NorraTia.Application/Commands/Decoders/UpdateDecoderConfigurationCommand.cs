using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Decoders
{
    /// <summary>
    /// Command to update decoder configuration for a locomotive (RollingStock).
    /// </summary>
    public class UpdateDecoderConfigurationCommand : ICommand<UpdateDecoderConfigurationResult>
    {
        public Guid OrganizationId { get; set; }
        public Guid RollingStockId { get; set; }
        public string DecoderFamily { get; set; } = string.Empty;
        public string DecoderModel { get; set; } = string.Empty;
        public string? DecoderComment { get; set; }
        public int? ManufacturerId { get; set; }
        public int? DecoderVersion { get; set; }
        
        /// <summary>
        /// True when the identity fields (family/model/comment/manufacturer/version)
        /// should be persisted from this command. False leaves the stored
        /// identity untouched while still allowing CV / function updates to save.
        /// </summary>
        public bool UpdateIdentity { get; set; }
        
        // DCC Addressing
        public int? PrimaryAddress { get; set; }
        public int? ExtendedAddress { get; set; }
        public bool? UseLongAddress { get; set; }
        
        /// <summary>
        /// True when the DCC address fields (PrimaryAddress / ExtendedAddress /
        /// UseLongAddress) should be persisted from this command. False leaves the
        /// stored address untouched.
        /// </summary>
        public bool UpdateAddress { get; set; }
        
        // Speed Control (CVs 2-6)
        public int? StartVoltage { get; set; }
        public int? MidVoltage { get; set; }
        public int? MaxVoltage { get; set; }
        public int? AccelerationRate { get; set; }
        public int? DecelerationRate { get; set; }
        
        // CV and Function data (JSON strings)
        public string? CvValuesJson { get; set; }
        public string? FunctionLabelsJson { get; set; }
        
        // Audit
        public Guid? UserId { get; set; }
    }

    /// <summary>
    /// Result of updating a decoder configuration.
    /// </summary>
    public class UpdateDecoderConfigurationResult
    {
        public bool Success { get; set; }
        public Guid DecoderConfigurationId { get; set; }
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// Handler that updates a decoder configuration.
    /// </summary>
    public class UpdateDecoderConfigurationCommandHandler : ICommandHandler<UpdateDecoderConfigurationCommand, UpdateDecoderConfigurationResult>
    {
        private readonly IApplicationDbContext _context;
        private readonly ILogger<UpdateDecoderConfigurationCommandHandler> _logger;

        public UpdateDecoderConfigurationCommandHandler(
            IApplicationDbContext context,
            ILogger<UpdateDecoderConfigurationCommandHandler> logger)
        {
            _context = context;
            _logger = logger;
        }

        public async Task<UpdateDecoderConfigurationResult> HandleAsync(
            UpdateDecoderConfigurationCommand command,
            CancellationToken cancellationToken = default)
        {
            // Find the existing configuration
            var config = await _context.DecoderConfigurations
                .Where(d => d.RollingStockId == command.RollingStockId 
                    && d.OrganizationId == command.OrganizationId
                    && d.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (config == null)
            {
                return new UpdateDecoderConfigurationResult
                {
                    Success = false,
                    ErrorMessage = "Decoder configuration not found for this locomotive"
                };
            }

            // Persist identity only when the caller explicitly opted in.
            if (command.UpdateIdentity)
            {
                config.SetDecoderIdentity(
                    command.DecoderFamily,
                    command.DecoderModel,
                    command.ManufacturerId,
                    command.DecoderVersion,
                    command.DecoderComment);
            }

            // Persist DCC address only when the caller explicitly opted in.
            if (command.UpdateAddress)
            {
                // A null UseLongAddress keeps the stored long-address flag, while null
                // PrimaryAddress or ExtendedAddress values are passed through as given.
                config.SetDccAddress(
                    command.PrimaryAddress,
                    command.ExtendedAddress,
                    command.UseLongAddress ?? config.IsLongAddress);
            }

            // If any voltage/rate field is explicitly supplied, update all of them
            // together so we don't accidentally null out fields the caller left unset.
            if (command.StartVoltage.HasValue || command.MidVoltage.HasValue ||
                command.MaxVoltage.HasValue || command.AccelerationRate.HasValue ||
                command.DecelerationRate.HasValue)
            {
                config.SetSpeedControl(
                    command.StartVoltage ?? config.StartVoltage,
                    command.MidVoltage ?? config.MidVoltage,
                    command.MaxVoltage ?? config.MaxVoltage,
                    command.AccelerationRate ?? config.AccelerationRate,
                    command.DecelerationRate ?? config.DecelerationRate);
            }

            // CV value and function label JSON blobs are orthogonal to identity and
            // DCC address, so update them independently of the UpdateIdentity gating.
            if (command.CvValuesJson != null)
            {
                config.SetCvValues(command.CvValuesJson);
            }

            if (command.FunctionLabelsJson != null)
            {
                // Only the labels come from the command; the lockable, visible and image JSON are
                // passed back unchanged, so they are kept as stored.
                config.SetFunctionLabels(
                    command.FunctionLabelsJson,
                    config.FunctionLockableJson,
                    config.FunctionVisibleJson,
                    config.FunctionImagesJson);
            }

            // Record audit entry
            if (command.UserId.HasValue)
            {
                config.RecordProgrammingSession(command.UserId.Value, "Decoder configuration updated");
            }

            // Every change above, including the audit entry, is written in this single save.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Updated decoder configuration {ConfigId} for locomotive {RollingStockId}",
                config.Id, command.RollingStockId);

            return new UpdateDecoderConfigurationResult
            {
                Success = true,
                DecoderConfigurationId = config.Id
            };
        }
    }

    /// <summary>
    /// Validator for UpdateDecoderConfigurationCommand.
    /// </summary>
    public class UpdateDecoderConfigurationValidator : AbstractValidator<UpdateDecoderConfigurationCommand>
    {
        public UpdateDecoderConfigurationValidator()
        {
            RuleFor(x => x.OrganizationId)
                .NotEmpty().WithMessage("Organization ID is required");

            RuleFor(x => x.RollingStockId)
                .NotEmpty().WithMessage("Rolling stock ID is required");

            // Short addresses are limited to 1 to 127, and extended addresses to 128 to 9999, so
            // the two ranges never overlap.
            RuleFor(x => x.PrimaryAddress)
                .InclusiveBetween(1, 127).WithMessage("Primary address (CV1) must be between 1 and 127")
                .When(x => x.PrimaryAddress.HasValue);

            RuleFor(x => x.ExtendedAddress)
                .InclusiveBetween(128, 9999).WithMessage("Extended address (CV17-18) must be between 128 and 9999")
                .When(x => x.ExtendedAddress.HasValue);

            RuleFor(x => x.ManufacturerId)
                .InclusiveBetween(0, 255).WithMessage("Manufacturer ID (CV8) must be between 0 and 255")
                .When(x => x.ManufacturerId.HasValue);

            RuleFor(x => x.DecoderVersion)
                .InclusiveBetween(0, 255).WithMessage("Decoder version (CV7) must be between 0 and 255")
                .When(x => x.DecoderVersion.HasValue);

            // Validate BEMF/speed control bytes in the 0-255 range.
            DecoderConfigurationValidationRules.ApplyVoltageAndRateRules(
                this,
                c => c.StartVoltage,
                c => c.MidVoltage,
                c => c.MaxVoltage,
                c => c.AccelerationRate,
                c => c.DecelerationRate);

            // Neither length rule rejects an empty string, so the default empty family and model
            // pass validation.
            RuleFor(x => x.DecoderFamily)
                .MaximumLength(200).WithMessage("Decoder family cannot exceed 200 characters");

            RuleFor(x => x.DecoderModel)
                .MaximumLength(200).WithMessage("Decoder model cannot exceed 200 characters");
        }
    }
}
