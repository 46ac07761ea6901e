namespace NorraTia.Application.CausalRules.Dispatch;

using System.Text.Json;
using NorraTia.Application.CausalRules.BehaviorTree;
using NorraTia.Application.CausalRules.Triggers;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// <b>B3 — Reputation dispatcher.</b> A firing rule writes a NEW
/// <see cref="RailroadOrganizationalState"/> snapshot for the org, taking each
/// reputation dimension from the rule's <c>reputation</c> object (clamped to
/// 0–100) and falling back to a neutral value for any dimension it does not
/// supply (ADR-0175 §7.4).
/// </summary>
public sealed class B3ReputationDispatcher : BridgeDispatcherBase
{
    /// <summary>Neutral value for a dimension the rule does not supply.</summary>
    private const int Neutral = 50;

    public B3ReputationDispatcher(IApplicationDbContext db) : base(db) { }

    public override BridgeKind BridgeKind => BridgeKind.Reputation;

    protected override Task<int> WriteSinkAsync(
        CausalRule rule,
        DispatchDirective directive,
        IBehaviorTreeContext ctx,
        TriggerSignal signal,
        CancellationToken ct)
    {
        var orgId = directive.Guid("organizationId") ?? signal.OrganizationId;
        if (orgId is null)
        {
            return Task.FromResult(0);
        }

        var rep = directive.Object("reputation");

        // A new snapshot row is added on every firing and earlier snapshots are not changed. A
        // missing "reputation" object makes every dimension neutral (50).
        var snapshot = RailroadOrganizationalState.Snapshot(
            orgId.Value,
            signal.SimTimeUtc,
            onTimeReputation: Dim(rep, "onTime"),
            safetyReputation: Dim(rep, "safety"),
            serviceReputation: Dim(rep, "service"),
            financialReputation: Dim(rep, "financial"),
            operationsMorale: Dim(rep, "operationsMorale"),
            maintenanceMorale: Dim(rep, "maintenanceMorale"),
            dispatchMorale: Dim(rep, "dispatchMorale"),
            managementMorale: Dim(rep, "managementMorale"),
            boardConfidence: Dim(rep, "boardConfidence"),
            triggerReason: directive.Str("triggerReason") ?? "CausalRule",
            createdBy: $"causal:{rule.Slug}");

        Db.RailroadOrganizationalState.Add(snapshot);
        return SaveAsync(ct);
    }

    private async Task<int> SaveAsync(CancellationToken ct)
    {
        await Db.SaveChangesAsync(ct);
        return 1;
    }

    private static int Dim(JsonElement? rep, string name)
    {
        // Only JSON integers that fit an Int32 are accepted. Strings, fractional numbers such as
        // 72.5, and out-of-range values fall back to 50, not to a clamped value.
        if (rep is { } r && r.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v))
        {
            // In-range values are clamped to 0–100, so for example 130 becomes 100 and -5 becomes
            // 0.
            return Math.Clamp(v, 0, 100);
        }
        return Neutral;
    }
}
