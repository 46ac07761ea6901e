/*
 * Looks up one automation rule by id for the current organization and returns it as a detail DTO
 * inside a result object. The handler reads the tenant id first, then runs a single filtered
 * projection query. Every outcome is reported through Success and ErrorMessage rather than thrown.
 * A missing tenant, no matching rule and any exception each produce a failure result with its own
 * message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.PanelPro;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.PanelPro;

/// <summary>
/// Get a specific automation rule by ID
/// </summary>
public class GetAutomationRuleQuery : IQuery<GetAutomationRuleResult>
{
    public Guid RuleId { get; set; }
}

public class GetAutomationRuleResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Null whenever Success is false; it is set only when the query found a matching row.
    /// </summary>
    public AutomationRuleDetailDto? Rule { get; set; }
    public string? ErrorMessage { get; set; }
}

public class GetAutomationRuleQueryHandler : IQueryHandler<GetAutomationRuleQuery, GetAutomationRuleResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetAutomationRuleQueryHandler> _logger;

    public GetAutomationRuleQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetAutomationRuleQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetAutomationRuleResult> HandleAsync(
        GetAutomationRuleQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Without a tenant id there is nothing to scope the lookup by, so the handler stops
            // before touching the database.
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId == null)
            {
                return new GetAutomationRuleResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // The projection runs inside the database query, so only the listed columns are read
            // and the entity itself is never materialized.
            var rule = await _context.AutomationRules
                .Where(r => r.Id == query.RuleId
                    && r.OrganizationId == tenantId.Value
                    && r.DeletedAt == null)
                .Select(r => new AutomationRuleDetailDto
                {
                    Id = r.Id,
                    LayoutId = r.LayoutId,
                    Name = r.Name,
                    Description = r.Description,
                    IsEnabled = r.IsEnabled,
                    ExpressionTreeJson = r.ExpressionTreeJson,
                    ActionTreeJson = r.ActionTreeJson,
                    Priority = r.Priority,
                    TriggerCount = r.TriggerCount,
                    LastTriggeredAt = r.LastTriggeredAt,
                    DebounceMs = r.DebounceMs,
                    CreatedAt = r.CreatedAt,
                    UpdatedAt = r.UpdatedAt
                })
                .FirstOrDefaultAsync(cancellationToken);

            // Reached for a missing id, and equally for a rule owned by another organization or
            // one with a DeletedAt value, because the filter cannot tell these cases apart.
            if (rule == null)
            {
                return new GetAutomationRuleResult { Success = false, ErrorMessage = "Automation rule not found" };
            }

            return new GetAutomationRuleResult
            {
                Success = true,
                Rule = rule
            };
        }
        catch (Exception ex)
        {
            // Any exception ends here, including cancellation through the token; only the rule id
            // is logged, and the caller gets a generic message.
            _logger.LogError(ex, "Error getting automation rule {RuleId}", query.RuleId);
            return new GetAutomationRuleResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving the automation rule"
            };
        }
    }
}
