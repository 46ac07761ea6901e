/*
 * Saves the AI generation settings on the current tenant's DPP configuration. It takes the
 * organization from the tenant service and loads that organization's non-deleted configuration,
 * creating and adding a default one if none exists. It then applies the image and video provider
 * names and the monthly quotas and persists everything in one SaveChangesAsync call. A missing
 * tenant yields a failed result without any database access.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Dpp;

namespace NorraTia.Application.Commands.Dpp.Settings
{
    public class SaveDppAISettingsCommandHandler : NorraTia.SharedKernel.ICommandHandler<SaveDppAISettingsCommand, SaveDppSettingsResult>
    {
        private readonly IApplicationDbContext _context;
        private readonly ITenantService _tenantService;

        public SaveDppAISettingsCommandHandler(IApplicationDbContext context, ITenantService tenantService)
        {
            _context = context;
            _tenantService = tenantService;
        }

        public async Task<SaveDppSettingsResult> HandleAsync(SaveDppAISettingsCommand command, CancellationToken cancellationToken = default)
        {
            var organizationId = _tenantService.CurrentTenantId;
            // Checked first because every later query and the Create call use
            // organizationId.Value, which would throw on a null tenant.
            if (organizationId == null)
            {
                return new SaveDppSettingsResult { Success = false, ErrorMessage = "No organization context" };
            }

            var config = await _context.DppConfigurations
                .FirstOrDefaultAsync(c => c.OrganizationId == organizationId.Value && c.DeletedAt == null, cancellationToken);

            if (config == null)
            {
                // Create default configuration if it doesn't exist
                config = DppConfiguration.Create(organizationId.Value);
                _context.DppConfigurations.Add(config);
            }

            config.UpdateAISettings(
                command.DefaultImageProvider,
                command.DefaultVideoProvider,
                command.MonthlyImageQuota,
                command.MonthlyVideoQuota
            );

            // One save covers both the insert of a newly created configuration and the updated AI
            // values.
            await _context.SaveChangesAsync(cancellationToken);

            return new SaveDppSettingsResult { Success = true };
        }
    }
}
