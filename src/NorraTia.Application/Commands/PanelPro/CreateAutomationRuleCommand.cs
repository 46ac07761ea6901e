/*
 * Creates an automation rule attached to a layout of the caller's organization. The rule is stored
 * from a name, an optional description, two JSON strings, a priority and a debounce interval. The
 * handler validates the organization context and the required text fields first. It then confirms
 * the layout exists and is not soft-deleted, builds the rule through the domain factory, and saves
 * it. Any failure, including an exception, is returned as a result with Success false and a
 * message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.PanelPro.Automation;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PanelPro;

/// <summary>
/// ExpressionTreeJson and ActionTreeJson are stored as given. The handler only checks that they are
/// not blank and never parses them.
/// </summary>
public class CreateAutomationRuleCommand : ICommand<CreateAutomationRuleResult>
{
    public Guid LayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string ExpressionTreeJson { get; set; } = string.Empty;
    public string ActionTreeJson { get; set; } = string.Empty;
    public int Priority { get; set; }
    /// <summary>
    /// When the caller does not set DebounceMs it is 1000. Priority defaults to 0.
    /// </summary>
    public int DebounceMs { get; set; } = 1000;
}

/// <summary>
/// Id is only meaningful when Success is true.
/// </summary>
public class CreateAutomationRuleResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

public class CreateAutomationRuleCommandHandler : ICommandHandler<CreateAutomationRuleCommand, CreateAutomationRuleResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateAutomationRuleCommandHandler> _logger;

    public CreateAutomationRuleCommandHandler(IApplicationDbContext context, ITenantService tenantService, ILogger<CreateAutomationRuleCommandHandler> logger)
    { _context = context; _tenantService = tenantService; _logger = logger; }

    public async Task<CreateAutomationRuleResult> HandleAsync(CreateAutomationRuleCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue) return new CreateAutomationRuleResult { Success = false, ErrorMessage = "Organization context not found" };

            // The three checks run in this order, so a request with both a blank name and a blank
            // expression reports only "Rule name is required".
            if (string.IsNullOrWhiteSpace(command.Name)) return new CreateAutomationRuleResult { Success = false, ErrorMessage = "Rule name is required" };
            if (string.IsNullOrWhiteSpace(command.ExpressionTreeJson)) return new CreateAutomationRuleResult { Success = false, ErrorMessage = "Expression tree is required" };
            if (string.IsNullOrWhiteSpace(command.ActionTreeJson)) return new CreateAutomationRuleResult { Success = false, ErrorMessage = "Action tree is required" };

            // The layout must belong to the current organization and have no DeletedAt, so another
            // organization's layout is reported as not found.
            var layoutExists = await _context.Layouts.AnyAsync(l => l.Id == command.LayoutId && l.OrganizationId == tenantId.Value && l.DeletedAt == null, cancellationToken);
            if (!layoutExists) return new CreateAutomationRuleResult { Success = false, ErrorMessage = "Layout not found" };

            // Only the name is trimmed. Priority and DebounceMs go to the factory unchanged, with
            // no range check here.
            var rule = AutomationRule.Create(tenantId.Value, command.LayoutId, command.Name.Trim(), command.ExpressionTreeJson, command.ActionTreeJson, command.Priority, command.DebounceMs);
            // The factory takes no description, so a non-blank one is applied through Update.
            // Update receives the rule's own current values for every other field, so only the
            // description changes. A blank or whitespace description skips this call.
            if (!string.IsNullOrWhiteSpace(command.Description))
                rule.Update(rule.Name, command.Description, rule.ExpressionTreeJson, rule.ActionTreeJson, rule.Priority, rule.DebounceMs);

            _context.AutomationRules.Add(rule);
            // Nothing is written before this point, so a failure in any earlier step leaves no
            // rule behind.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Created automation rule {RuleId} '{Name}' for layout {LayoutId}", rule.Id, rule.Name, command.LayoutId);
            return new CreateAutomationRuleResult { Success = true, Id = rule.Id };
        }
        catch (Exception ex)
        {
            // Exceptions are logged with the requested name and turned into a generic message.
            _logger.LogError(ex, "Error creating automation rule '{Name}'", command.Name);
            return new CreateAutomationRuleResult { Success = false, ErrorMessage = "An error occurred while creating the automation rule" };
        }
    }
}
