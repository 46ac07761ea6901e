/*
 * Deletes one automation rule of the current organization and reports the outcome in a result
 * object instead of throwing. The handler reads the tenant id, finds a rule matching the requested
 * id, that organization and an empty DeletedAt, calls the rule's own Delete method, then saves the
 * context. A missing tenant, no matching rule or any exception each give Success false with a
 * fixed message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PanelPro;

/// <summary>
/// Command to delete an automation rule
/// </summary>
public class DeleteAutomationRuleCommand : ICommand<DeleteAutomationRuleResult>
{
    public Guid RuleId { get; set; }
}

/// <summary>
/// Result of deleting an automation rule
/// </summary>
public class DeleteAutomationRuleResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Null on success; otherwise one of the fixed messages set by the handler.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handles the DeleteAutomationRuleCommand
/// </summary>
public class DeleteAutomationRuleCommandHandler
    : ICommandHandler<DeleteAutomationRuleCommand, DeleteAutomationRuleResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<DeleteAutomationRuleCommandHandler> _logger;

    public DeleteAutomationRuleCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<DeleteAutomationRuleCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<DeleteAutomationRuleResult> HandleAsync(
        DeleteAutomationRuleCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // With no tenant there is no organization to scope the lookup to, so the handler stops
            // before querying.
            if (tenantId == null)
                return new DeleteAutomationRuleResult { Success = false, ErrorMessage = "Organization context not found" };

            // A rule of another organization, or one whose DeletedAt is already set, fails this
            // match like an unknown id, so a repeated call reports not found.
            var rule = await _context.AutomationRules
                .FirstOrDefaultAsync(r => r.Id == command.RuleId && r.OrganizationId == tenantId.Value && r.DeletedAt == null,
                    cancellationToken);

            if (rule == null)
                return new DeleteAutomationRuleResult { Success = false, ErrorMessage = "Automation rule not found" };

            rule.Delete();

            // The change made by Delete reaches the database only here; the success log and result
            // run only if this save completes.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Deleted automation rule {RuleId}",
                rule.Id);

            return new DeleteAutomationRuleResult { Success = true };
        }
        catch (Exception ex)
        {
            // Any exception, including a cancellation through the token, becomes a failure result;
            // details go only to this log.
            _logger.LogError(ex, "Error deleting automation rule {RuleId}", command.RuleId);
            return new DeleteAutomationRuleResult { Success = false, ErrorMessage = "An error occurred while deleting the automation rule" };
        }
    }
}
