/*
 * Enables or disables one automation rule belonging to the current tenant. The rule is looked up
 * by id, limited to the tenant's organization and to rules that are not soft-deleted, and then set
 * to the requested state and saved. A missing tenant, a missing rule or any exception gives a
 * result with Success false and a message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.PanelPro.Automation;
using NorraTia.SharedKernel;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Commands.PanelPro;

public class ToggleAutomationRuleCommandHandler : ICommandHandler<ToggleAutomationRuleCommand, ToggleAutomationRuleResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ToggleAutomationRuleCommandHandler> _logger;

    public ToggleAutomationRuleCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<ToggleAutomationRuleCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<ToggleAutomationRuleResult> HandleAsync(ToggleAutomationRuleCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Without a tenant the handler stops before any database access.
            if (!tenantId.HasValue)
            {
                return new ToggleAutomationRuleResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // Because of the OrganizationId filter, a rule that belongs to another tenant is
            // reported as not found.
            var rule = await _context.AutomationRules
                .FirstOrDefaultAsync(r => r.Id == command.RuleId && r.OrganizationId == tenantId.Value && r.DeletedAt == null, cancellationToken);

            if (rule == null)
            {
                return new ToggleAutomationRuleResult { Success = false, ErrorMessage = "Automation rule not found" };
            }

            // Sets the state from the command rather than flipping it, so sending the same value
            // twice has no further effect.
            rule.SetEnabled(command.IsEnabled);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Toggled automation rule {RuleId} to {State}", rule.Id, command.IsEnabled ? "enabled" : "disabled");

            return new ToggleAutomationRuleResult { Success = true };
        }
        catch (System.Exception ex)
        {
            // Query and save errors are logged with the rule id and returned as a generic failure.
            _logger.LogError(ex, "Error toggling automation rule {RuleId}", command.RuleId);
            return new ToggleAutomationRuleResult { Success = false, ErrorMessage = "An error occurred while toggling the automation rule" };
        }
    }
}
