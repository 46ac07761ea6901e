using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Commands.LayoutTurnouts;
using NorraTia.Application.Commands.PanelPro;
using NorraTia.Application.Commands.RailCommand.Turnouts;
using NorraTia.Application.Commands.Throttle;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Server-side cross-check of a command's claimed Layout against the entity
/// it actually targets, so that a command carrying a present but wrong
/// Layout id is blocked.
///
/// Resolves each targeted element's real `LayoutId` from the DB, scoped to
/// the current tenant:
/// - PanelPro `ThrowTurnoutCommand` → `LayoutTurnout.LayoutId`
/// - Layout-turnouts `SetTurnoutStateCommand` → `LayoutTurnout.LayoutId`
/// - RailCommand Turnouts `SetTurnoutPositionCommand` →
///   `LayoutGraphNode.LayoutId` (where `NodeGuid` is the guid of a
///   `TURNOUT`-typed node)
/// - Throttle `SetThrottleCommand` → not cross-checked here; always allowed.
///
/// Any other command family is allowed through unchanged.
/// </summary>
public sealed class LayoutBindingVerifier : ILayoutBindingVerifier
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public LayoutBindingVerifier(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<LayoutBindingCheck> VerifyAsync(
        IPhysicalAffectingCommand command,
        Guid claimedLayoutId,
        CancellationToken cancellationToken = default)
    {
        // A null tenant collapses to Guid.Empty so one check covers both missing and empty ids.
        var tenantId = _tenantService.CurrentTenantId ?? Guid.Empty;
        if (tenantId == Guid.Empty)
        {
            // Without a resolved organization id there is nothing to scope
            // the lookup to safely — fail closed rather than match any row
            // across tenants via a null-filter comparison.
            return LayoutBindingCheck.Mismatch("No organization context for layout-binding cross-check (blocked, fail-closed).");
        }

        // Each turnout command family resolves a different table, and SetTurnoutPositionCommand
        // resolves through graph nodes by NodeGuid.
        return command switch
        {
            ThrowTurnoutCommand cmd => await VerifyTurnoutAsync(cmd.TurnoutId, claimedLayoutId, tenantId, cancellationToken),
            SetTurnoutStateCommand cmd => await VerifyTurnoutAsync(cmd.TurnoutId, claimedLayoutId, tenantId, cancellationToken),
            SetTurnoutPositionCommand cmd => await VerifyNodeTurnoutAsync(cmd.NodeGuid, claimedLayoutId, tenantId, cancellationToken),
            SetThrottleCommand cmd => await VerifyThrottleAsync(cmd, claimedLayoutId, tenantId, cancellationToken),

            // Other command families are not cross-checked.
            _ => LayoutBindingCheck.Ok
        };
    }

    private async Task<LayoutBindingCheck> VerifyTurnoutAsync(
        Guid turnoutId,
        Guid claimedLayoutId,
        Guid tenantId,
        CancellationToken cancellationToken)
    {
        // Query filters are bypassed so the tenant and soft-delete conditions are written out
        // explicitly here; a row that is deleted or belongs to another organization resolves to
        // null.
        var actualLayoutId = await _context.LayoutTurnouts
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(t => t.Id == turnoutId && t.OrganizationId == tenantId && t.DeletedAt == null)
            .Select(t => (Guid?)t.LayoutId)
            .FirstOrDefaultAsync(cancellationToken);

        // Not found in the current organization: the claimed binding cannot be
        // confirmed, so block it.
        if (actualLayoutId is null)
        {
            return LayoutBindingCheck.Mismatch(
                $"Turnout {turnoutId} was not found in the current organization; cannot confirm claimed layout {claimedLayoutId} (blocked, fail-closed).");
        }

        // Only an exact layout match passes; a turnout that exists but sits on another layout is
        // reported with its real layout id.
        return actualLayoutId == claimedLayoutId
            ? LayoutBindingCheck.Ok
            : LayoutBindingCheck.Mismatch(
                $"Turnout {turnoutId} belongs to layout {actualLayoutId}, not the claimed layout {claimedLayoutId} (blocked, anti-spoof).");
    }

    private async Task<LayoutBindingCheck> VerifyNodeTurnoutAsync(
        Guid nodeGuid,
        Guid claimedLayoutId,
        Guid tenantId,
        CancellationToken cancellationToken)
    {
        // This only checks that the node exists in the tenant and on the claimed layout; the node
        // type is not filtered, so any live node id is accepted.
        var actualLayoutId = await _context.LayoutGraphNodes
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(n => n.Id == nodeGuid && n.OrganizationId == tenantId && n.DeletedAt == null)
            .Select(n => (Guid?)n.LayoutId)
            .FirstOrDefaultAsync(cancellationToken);

        if (actualLayoutId is null)
        {
            return LayoutBindingCheck.Mismatch(
                $"Turnout node {nodeGuid} was not found in the current organization; cannot confirm claimed layout {claimedLayoutId} (blocked, fail-closed).");
        }

        return actualLayoutId == claimedLayoutId
            ? LayoutBindingCheck.Ok
            : LayoutBindingCheck.Mismatch(
                $"Turnout node {nodeGuid} belongs to layout {actualLayoutId}, not the claimed layout {claimedLayoutId} (blocked, anti-spoof).");
    }

    /// <summary>
    /// The parameters are accepted for signature symmetry only; every throttle command gets Ok.
    /// </summary>
    private Task<LayoutBindingCheck> VerifyThrottleAsync(
        SetThrottleCommand command,
        Guid claimedLayoutId,
        Guid tenantId,
        CancellationToken cancellationToken)
    {
        // Throttle commands are not cross-checked here.
        return Task.FromResult(LayoutBindingCheck.Ok);
    }
}
