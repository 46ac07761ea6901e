/*
 * Soft-deletes the decoder configuration of one locomotive within an organization. The validator
 * requires both IDs to be non-empty GUIDs. The handler then finds the live configuration matching
 * both IDs, asks the entity to delete itself and saves. A missing configuration is reported as a
 * failed result rather than an exception. Database errors are not caught here and reach the
 * caller.
 */
using FluentValidation;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Commands.Decoders
{
    /// <summary>
    /// Command to soft-delete a decoder configuration for a locomotive (RollingStock).
    /// </summary>
    public class DeleteDecoderConfigurationCommand : ICommand<DeleteDecoderConfigurationResult>
    {
        public Guid OrganizationId { get; set; }
        public Guid RollingStockId { get; set; }
    }

    /// <summary>
    /// Result of deleting a decoder configuration.
    /// </summary>
    public class DeleteDecoderConfigurationResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// Handler that soft-deletes a decoder configuration.
    /// </summary>
    public class DeleteDecoderConfigurationCommandHandler : ICommandHandler<DeleteDecoderConfigurationCommand, DeleteDecoderConfigurationResult>
    {
        private readonly IApplicationDbContext _context;
        private readonly ILogger<DeleteDecoderConfigurationCommandHandler> _logger;

        public DeleteDecoderConfigurationCommandHandler(
            IApplicationDbContext context,
            ILogger<DeleteDecoderConfigurationCommandHandler> logger)
        {
            _context = context;
            _logger = logger;
        }

        public async Task<DeleteDecoderConfigurationResult> HandleAsync(
            DeleteDecoderConfigurationCommand command,
            CancellationToken cancellationToken = default)
        {
            // Rows that already have DeletedAt set are skipped, so deleting the same locomotive's
            // configuration twice returns the not-found failure on the second call. The
            // organization filter keeps a request from reaching another organization's rows.
            var config = await _context.DecoderConfigurations
                .Where(d => d.RollingStockId == command.RollingStockId
                    && d.OrganizationId == command.OrganizationId
                    && d.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (config == null)
            {
                return new DeleteDecoderConfigurationResult
                {
                    Success = false,
                    ErrorMessage = "Decoder configuration not found for this locomotive"
                };
            }

            // No Remove call is made; the entity's own Delete method changes it in place, and the
            // save below writes that change.
            config.Delete();

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Soft-deleted decoder configuration {ConfigId} for locomotive {RollingStockId}",
                config.Id, command.RollingStockId);

            return new DeleteDecoderConfigurationResult { Success = true };
        }
    }

    /// <summary>
    /// Validator for DeleteDecoderConfigurationCommand.
    /// </summary>
    public class DeleteDecoderConfigurationValidator : AbstractValidator<DeleteDecoderConfigurationCommand>
    {
        public DeleteDecoderConfigurationValidator()
        {
            // NotEmpty on a Guid rejects Guid.Empty, so a command whose IDs were never set fails
            // validation.
            RuleFor(x => x.OrganizationId)
                .NotEmpty().WithMessage("Organization ID is required");

            RuleFor(x => x.RollingStockId)
                .NotEmpty().WithMessage("Rolling stock ID is required");
        }
    }
}
