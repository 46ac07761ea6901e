namespace NorraTia.Application.CausalRules.Dispatch;

using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using NorraTia.Application.CausalRules.BehaviorTree;
using NorraTia.Application.CausalRules.Triggers;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// <b>B1 — Financial dispatcher.</b> A matched rule routes into the B1 ledger:
/// it applies an incremental microcent / line-item delta onto the railroad's open fiscal
/// quarter, opening that quarter when none exists yet, so the income statement
/// updates the instant the rule fires (ADR-0175 §7.2). No-ops when no org /
/// railroad / fiscal quarter is resolvable.
/// </summary>
public sealed class B1FinancialDispatcher : BridgeDispatcherBase
{
    public B1FinancialDispatcher(IApplicationDbContext db) : base(db) { }

    public override BridgeKind BridgeKind => BridgeKind.Financial;

    protected override async Task<int> WriteSinkAsync(
        CausalRule rule,
        DispatchDirective directive,
        IBehaviorTreeContext ctx,
        TriggerSignal signal,
        CancellationToken ct)
    {
        // An organizationId in the directive overrides the one on the signal. Railroad and quarter
        // have no fallback, so a rule must supply both or nothing is written.
        var orgId = directive.Guid("organizationId") ?? signal.OrganizationId;
        var railroadId = directive.Guid("railroadId");
        var fiscalQuarter = directive.Str("fiscalQuarter");
        if (orgId is null || railroadId is null || string.IsNullOrWhiteSpace(fiscalQuarter))
        {
            return 0;
        }

        // If the rule sets no era, OnScreen1994 is used. The era is only used when a new quarter
        // is opened below.
        var era = directive.Enum("era", RailroadEra.OnScreen1994);

        // Prefer an open ledger quarter already staged in THIS tick first (a periodic
        // B1 sweep opening it in the same SaveChanges), then the persisted roll-up.
        var ledger = Db.RailroadFinancialState.Local
            .FirstOrDefault(q => q.OrganizationId == orgId.Value
                && q.RailroadId == railroadId.Value
                && q.FiscalQuarter == fiscalQuarter
                && q.Status == FinancialStateStatus.Open);
        // The tracked Local set is checked first. This stops two rules firing in one unit of work
        // from opening duplicate Open rows for the same quarter.
        ledger ??= await FindOpenQuarterAsync(orgId.Value, railroadId.Value, fiscalQuarter, ct);

        if (ledger is null)
        {
            // A missing quarter is opened on demand and stamped with the rule slug as its trigger
            // reason.
            ledger = RailroadFinancialState.Open(
                orgId.Value, railroadId.Value, fiscalQuarter, era,
                openedAt: signal.SimTimeUtc, createdBy: $"causal:{rule.Slug}");
            Db.RailroadFinancialState.Add(ledger);
        }

        // Each missing amount adds 0, so a rule can supply any subset of line items. Values are
        // microcents, where 1_000_000 microcents equals one dollar.
        ledger.ApplyIncomeStatementDeltas(
            directive.Long("revenueMicroCents", 0),
            directive.Long("operatingExpenseMicroCents", 0),
            directive.Long("maintenanceExpenseMicroCents", 0),
            directive.Long("depreciationMicroCents", 0),
            directive.Long("interestExpenseMicroCents", 0),
            directive.Long("taxExpenseMicroCents", 0));

        if (directive.Bool("closeQuarter", false))
        {
            // Closing happens after the deltas are applied, so the final deltas still count toward
            // the quarter being closed.
            ledger.Close(signal.SimTimeUtc);
        }

        await Db.SaveChangesAsync(ct);
        // The return is always 1 for the single ledger row, whether that row was opened or
        // updated.
        return 1;
    }

    private async Task<RailroadFinancialState?> FindOpenQuarterAsync(
        Guid orgId,
        Guid railroadId,
        string fiscalQuarter,
        CancellationToken ct)
    {
        // All rows for the quarter are loaded first, and the Open status is filtered in memory
        // afterwards.
        var candidates = await Db.RailroadFinancialState
            .Where(q => q.OrganizationId == orgId
                && q.RailroadId == railroadId
                && q.FiscalQuarter == fiscalQuarter)
            .ToListAsync(ct);
        return candidates.FirstOrDefault(q => q.Status == FinancialStateStatus.Open);
    }
}
