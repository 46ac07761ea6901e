/*
 * Lists the automation rules of one layout for the current organization as summary DTOs. After
 * checking for a tenant id, the handler issues one query filtered by layout, organization and
 * DeletedAt. It sorts and projects each row, then wraps the list in a result. Failures are
 * reported through Success and ErrorMessage rather than thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.PanelPro;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.PanelPro;

/// <summary>
/// List automation rules for a layout
/// </summary>
public class GetAutomationRulesQuery : IQuery<GetAutomationRulesResult>
{
    public Guid LayoutId { get; set; }
}

public class GetAutomationRulesResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Initialized to an empty list, so callers can iterate it even on a failure result.
    /// </summary>
    public List<AutomationRuleDto> Rules { get; set; } = new();
    public string? ErrorMessage { get; set; }
}

public class GetAutomationRulesQueryHandler : IQueryHandler<GetAutomationRulesQuery, GetAutomationRulesResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetAutomationRulesQueryHandler> _logger;

    public GetAutomationRulesQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetAutomationRulesQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetAutomationRulesResult> HandleAsync(
        GetAutomationRulesQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId == null)
            {
                return new GetAutomationRulesResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // Ties on Priority fall back to Name: priorities 1 "B", 1 "A" and 0 "C" come back as
            // C, A, B. The summary shape leaves out the expression and action JSON trees and
            // UpdatedAt, which the single-rule query returns.
            var rules = await _context.AutomationRules
                .Where(r => r.LayoutId == query.LayoutId
                    && r.OrganizationId == tenantId.Value
                    && r.DeletedAt == null)
                .OrderBy(r => r.Priority)
                .ThenBy(r => r.Name)
                .Select(r => new AutomationRuleDto
                {
                    Id = r.Id,
                    LayoutId = r.LayoutId,
                    Name = r.Name,
                    Description = r.Description,
                    IsEnabled = r.IsEnabled,
                    Priority = r.Priority,
                    TriggerCount = r.TriggerCount,
                    LastTriggeredAt = r.LastTriggeredAt,
                    DebounceMs = r.DebounceMs,
                    CreatedAt = r.CreatedAt
                })
                .ToListAsync(cancellationToken);

            // A layout with no rules, or one owned by another organization, still reaches this
            // point and gives Success with an empty list, not an error.
            return new GetAutomationRulesResult
            {
                Success = true,
                Rules = rules
            };
        }
        catch (Exception ex)
        {
            // Cancellation through the token is caught here too and becomes a failure result with
            // a generic message.
            _logger.LogError(ex, "Error getting automation rules for layout {LayoutId}", query.LayoutId);
            return new GetAutomationRulesResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving automation rules"
            };
        }
    }
}
