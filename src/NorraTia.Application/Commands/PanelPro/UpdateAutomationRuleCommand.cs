/*
 * Replaces the editable fields of one automation rule in the current tenant. The handler requires
 * a tenant, finds the non-deleted rule by id within that tenant's organization, passes every
 * command field to the rule's Update and saves. Errors come back in the result with Success false
 * instead of being thrown.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.PanelPro.Automation;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Commands.PanelPro;

/// <summary>
/// Carries the full editable state of a rule. Every field is passed on to Update, so a caller must
/// send current values for the fields it does not intend to change.
/// </summary>
public class UpdateAutomationRuleCommand : ICommand<UpdateAutomationRuleResult>
{
    public System.Guid RuleId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string ExpressionTreeJson { get; set; } = string.Empty;
    public string ActionTreeJson { get; set; } = string.Empty;
    public int Priority { get; set; }
    /// <summary>
    /// Used when the caller leaves it out, so an omitted value is sent to Update as 1000.
    /// </summary>
    public int DebounceMs { get; set; } = 1000;
}

public class UpdateAutomationRuleResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class UpdateAutomationRuleCommandHandler : ICommandHandler<UpdateAutomationRuleCommand, UpdateAutomationRuleResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateAutomationRuleCommandHandler> _logger;

    public UpdateAutomationRuleCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateAutomationRuleCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<UpdateAutomationRuleResult> HandleAsync(UpdateAutomationRuleCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // A missing tenant fails before the rule is queried.
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new UpdateAutomationRuleResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // Rules of other organizations, and soft-deleted rules, are reported as not found.
            var rule = await _context.AutomationRules
                .FirstOrDefaultAsync(r => r.Id == command.RuleId && r.OrganizationId == tenantId.Value && r.DeletedAt == null, cancellationToken);

            if (rule == null)
            {
                return new UpdateAutomationRuleResult { Success = false, ErrorMessage = "Automation rule not found" };
            }

            // Only the name is trimmed. The description and both JSON trees are passed through as
            // given; the handler itself does not parse the JSON.
            rule.Update(
                command.Name.Trim(),
                command.Description,
                command.ExpressionTreeJson,
                command.ActionTreeJson,
                command.Priority,
                command.DebounceMs);

            // Nothing is written until this save, so a failure here leaves the stored rule
            // unchanged.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Updated automation rule {RuleId} '{Name}'", rule.Id, rule.Name);

            return new UpdateAutomationRuleResult { Success = true };
        }
        catch (System.Exception ex)
        {
            // Any exception from lookup, Update or save ends here with a generic message.
            _logger.LogError(ex, "Error updating automation rule {RuleId}", command.RuleId);
            return new UpdateAutomationRuleResult { Success = false, ErrorMessage = "An error occurred while updating the automation rule" };
        }
    }
}
