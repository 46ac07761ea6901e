/*
 * Assembles the signaling rules for one layout of the current tenant. The handler first checks
 * that the layout exists, is not deleted and belongs to the tenant. It then turns each live signal
 * head into a rule and appends the tenant's active custom rules. It returns them with the layout's
 * default signaling system code.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetLayoutSignalingRulesQuery : IQuery<SignalingRulesDto>
{
    public Guid LayoutId { get; set; }
}

public class GetLayoutSignalingRulesQueryHandler : IQueryHandler<GetLayoutSignalingRulesQuery, SignalingRulesDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetLayoutSignalingRulesQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    /// <summary>
    /// Returns null when no tenant is set or the layout lookup finds nothing.
    /// </summary>
    public async Task<SignalingRulesDto?> HandleAsync(GetLayoutSignalingRulesQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (!tenantId.HasValue)
            return null;

        var layout = await _context.Layouts
            .Where(l => l.Id == query.LayoutId && l.OrganizationId == tenantId.Value && l.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        if (layout == null)
            return null;

        // The organization check here rests on the layout lookup above having passed.
        var signalHeads = await _context.LayoutSignalHeads
            .Where(sh => sh.LayoutId == query.LayoutId && sh.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // A SignalType of "Triple" maps to "ABS-3"; any other value, null included, maps to "ABS".
        // ProtectingEdgeIds is always left empty.
        var rules = signalHeads.Select(sh => new SignalRuleDto
        {
            SignalNodeId = sh.Id,
            ProtectingEdgeIds = new List<Guid>(),
            AspectCalculation = sh.SignalType == "Triple" ? "ABS-3" : "ABS",
            ConfigJson = sh.Metadata
        }).ToList();

        // Layer in CustomSignalingRule rows for this org (applied globally per org).
        var customRules = await _context.CustomSignalingRules
            .Where(cr => cr.OrganizationId == tenantId.Value && cr.DeletedAt == null && cr.IsActive)
            .ToListAsync(cancellationToken);

        // Custom rules are appended after the head rules, so one SignalNodeId can appear twice.
        // For example, OverrideType "Stop" gives AspectCalculation "Custom:Stop", with TriggerJson
        // as the config.
        foreach (var rule in customRules)
        {
            rules.Add(new SignalRuleDto
            {
                SignalNodeId = rule.SignalId,
                ProtectingEdgeIds = new List<Guid>(),
                AspectCalculation = $"Custom:{rule.OverrideType}",
                ConfigJson = rule.TriggerJson
            });
        }

        return new SignalingRulesDto
        {
            LayoutId = layout.Id,
            SignalingSystemCode = layout.DefaultSignalingSystemCode,
            Rules = rules
        };
    }
}
