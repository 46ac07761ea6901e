/*
 * Saves the sender name, sender email and reply-to address on the current tenant's DPP
 * configuration. It follows the same steps as the AI settings handler: check the tenant, load the
 * non-deleted configuration or create a default one, update it, then save once.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Dpp;

namespace NorraTia.Application.Commands.Dpp.Settings
{
    public class SaveDppEmailSettingsCommandHandler : NorraTia.SharedKernel.ICommandHandler<SaveDppEmailSettingsCommand, SaveDppSettingsResult>
    {
        private readonly IApplicationDbContext _context;
        private readonly ITenantService _tenantService;

        public SaveDppEmailSettingsCommandHandler(IApplicationDbContext context, ITenantService tenantService)
        {
            _context = context;
            _tenantService = tenantService;
        }

        public async Task<SaveDppSettingsResult> HandleAsync(SaveDppEmailSettingsCommand command, CancellationToken cancellationToken = default)
        {
            var organizationId = _tenantService.CurrentTenantId;
            if (organizationId == null)
            {
                return new SaveDppSettingsResult { Success = false, ErrorMessage = "No organization context" };
            }

            // Soft-deleted configurations are skipped, so an organization whose only configuration
            // is deleted gets a fresh one created below rather than the old one revived.
            var config = await _context.DppConfigurations
                .FirstOrDefaultAsync(c => c.OrganizationId == organizationId.Value && c.DeletedAt == null, cancellationToken);

            if (config == null)
            {
                // Create default configuration if it doesn't exist
                config = DppConfiguration.Create(organizationId.Value);
                _context.DppConfigurations.Add(config);
            }

            // The three strings default to empty on the command, so any field the caller omits
            // arrives here as an empty string, not null.
            config.UpdateEmailSettings(
                command.SenderName,
                command.SenderEmail,
                command.ReplyToEmail
            );

            await _context.SaveChangesAsync(cancellationToken);

            return new SaveDppSettingsResult { Success = true };
        }
    }
}
