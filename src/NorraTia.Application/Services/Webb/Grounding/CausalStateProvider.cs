using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Rules.Evaluation;
using NorraTia.Application.Rules.Parsing;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using System.Text;

namespace NorraTia.Application.Services.Webb.Grounding;

/// <summary>
/// <c>causal_state</c> grounding tier — the slice of <c>WRITING_CAUSAL_RULES.md</c> §6 used to
/// author a new <see cref="CausalRule"/>.
/// </summary>
/// <remarks>
/// <para>
/// Captures:
/// </para>
/// <list type="number">
///   <item>
///     <description>
///       Every existing non-deleted <see cref="CausalRule"/> slug + sub-Bridge +
///       era range, so the agent does not double-author.
///     </description>
///   </item>
///   <item>
///     <description>
///       The accumulator-key catalogue from <see cref="AccumulatorState"/> (<c>DISTINCT Key,
///       Scope</c>) — every accumulator path the agent may reference in a
///       <c>probabilityCondition</c>/<c>Effect.Target</c>.
///     </description>
///   </item>
///   <item>
///     <description>
///       The most recent input <see cref="OperationsEventType"/> values that act as Event
///       triggers (CR-2 OperationsEvent stream). Capped at 25.
///     </description>
///   </item>
///   <item>
///     <description>
///       The fixed set of built-in functions exposed to authored probabilities
///       (<see cref="BuiltInFunctions"/>) so the agent never invents a name the resolver
///       will miss.
///     </description>
///   </item>
/// </list>
/// </remarks>
public sealed class CausalStateProvider : IGroundingSourceProvider
{
    /// <summary>Per-Bridge ceiling on authored rules; a single payload takes at most four times this.</summary>
    private const int MaxRulesPerBridge = 100;

    /// <summary>Hard ceiling on the number of accumulator keys disclosed to the agent.</summary>
    private const int MaxAccumulatorKeys = 60;

    /// <summary>Hard ceiling on the recent-events sample.</summary>
    private const int MaxRecentEvents = 25;

    private readonly IApplicationDbContext _ctx;

    /// <summary>Constructs the causal-state provider.</summary>
    public CausalStateProvider(IApplicationDbContext ctx)
    {
        _ctx = ctx;
    }

    /// <inheritdoc />
    public string TierKey => "causal_state";

    /// <inheritdoc />
    public async Task<GroundingPayload> GatherAsync(GroundingContext ctx, CancellationToken ct)
    {
        StringBuilder sb = new();

        // An absent or unparseable bridgeKind yields null, so the rule listing falls back to every
        // Bridge instead of failing.
        BridgeKind? bridgeFilter = ResolveBridgeFilter(ctx.PromptParameters);

        await AppendExistingRulesAsync(sb, bridgeFilter, ct).ConfigureAwait(false);
        await AppendAccumulatorCatalogAsync(sb, ct).ConfigureAwait(false);
        await AppendRecentEventsAsync(sb, ct).ConfigureAwait(false);
        AppendBuiltInCatalog(sb);

        // Sections are appended in a fixed order: rules, accumulators, events, then built-ins. The
        // payload carries no extra references, only the text.
        return new GroundingPayload(TierKey, sb.ToString(), Array.Empty<string>());
    }

    /// <summary>Reads the optional <c>bridgeKind</c> parameter and parses it.</summary>
    private static BridgeKind? ResolveBridgeFilter(IReadOnlyDictionary<string, string> parameters)
    {
        if (parameters.TryGetValue("bridgeKind", out string? raw)
            && Enum.TryParse(raw, ignoreCase: true, out BridgeKind kind))
        {
            return kind;
        }
        return null;
    }

    /// <summary>Emits the existing non-deleted rules grouped by <see cref="BridgeKind"/>.</summary>
    private async Task AppendExistingRulesAsync(
        StringBuilder sb, BridgeKind? bridgeFilter, CancellationToken ct)
    {
        // IgnoreQueryFilters lifts every global filter, including any per-tenant one, so rules
        // from all tenants are listed; the explicit DeletedAt check is the only soft-delete guard
        // left.
        IQueryable<CausalRule> query = _ctx.CausalRules
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(r => r.DeletedAt == null);

        if (bridgeFilter != null)
        {
            query = query.Where(r => r.BridgeKind == bridgeFilter.Value);
        }

        // Take comes after ordering by BridgeKind then Slug, so once the combined cap of 400 is
        // hit, the later Bridges and slugs are the ones dropped. With a filter, a single Bridge
        // may list up to 400 rules, not 100.
        List<CausalRule> rules = await query
            .OrderBy(r => r.BridgeKind)
            .ThenBy(r => r.Slug)
            .Take(MaxRulesPerBridge * 4)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        sb.AppendLine("## Existing causal rules");
        sb.AppendLine(bridgeFilter.HasValue
            ? $"Filtered to Bridge **{bridgeFilter.Value}**. Avoid duplicating an existing rule — amend or extend instead."
            : "Across all four Bridges. Avoid duplicating an existing rule — amend or extend instead.");
        sb.AppendLine();

        // An empty result still emits the section heading, so the assistant sees that the scope
        // was checked and found empty.
        if (rules.Count == 0)
        {
            sb.AppendLine("No existing causal rules for this scope yet — you are authoring the first.");
            sb.AppendLine();
            return;
        }

        foreach (IGrouping<BridgeKind, CausalRule> group in rules.GroupBy(r => r.BridgeKind).OrderBy(g => g.Key))
        {
            sb.AppendLine($"### {group.Key}");
            foreach (CausalRule r in group)
            {
                // Each bound may be null independently; "*" marks an open end, so only EraMin=X
                // gives "era X..*".
                string era = (r.EraMin, r.EraMax) switch
                {
                    (null, null) => "all eras",
                    (RailroadEra min, null) => $"era {min}..*",
                    (null, RailroadEra max) => $"era *..{max}",
                    (RailroadEra min, RailroadEra max) => $"era {min}..{max}",
                };
                // The ":0.##" format rounds the probability to at most two decimals, so 0.125
                // prints as 0.13 and 1 prints as 1. The description is appended only when it has
                // non-whitespace text.
                sb.AppendLine($"- `{r.Slug}` v{r.Version} (trigger={r.TriggerKind}, {era}, status={r.Status}, p={r.Probability:0.##})"
                    + (string.IsNullOrWhiteSpace(r.Description) ? string.Empty : " — " + r.Description));
            }
            sb.AppendLine();
        }
    }

    /// <summary>
    /// Emits a tenant-agnostic catalogue of accumulator keys.
    /// The agent uses this to author probabilityCondition / Effect.Target references that
    /// resolve through the accumulator adapter.
    /// </summary>
    private async Task AppendAccumulatorCatalogAsync(StringBuilder sb, CancellationToken ct)
    {
        // Distinct runs before Take, so the 60-key cap counts unique (Key, Scope) pairs rather
        // than raw rows; ordering by Scope first means one scope can crowd the others out of the
        // cap.
        List<(string Key, AccumulatorScope Scope)> seen = await _ctx.AccumulatorStates
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(a => a.DeletedAt == null)
            .Select(a => new { a.Key, a.Scope })
            .Distinct()
            .OrderBy(a => a.Scope)
            .ThenBy(a => a.Key)
            .Take(MaxAccumulatorKeys)
            .Select(a => new ValueTuple<string, AccumulatorScope>(a.Key, a.Scope))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        sb.AppendLine("## Accumulator catalog");
        sb.AppendLine("Reference an accumulator by its dotted path; the runtime resolves it via the accumulator adapter.");
        sb.AppendLine();
        sb.AppendLine("Scope namespaces (CR-5 §5.2):");
        // Every enum scope is listed with its namespace even when no key uses it, so the assistant
        // can build paths for scopes that have no keys yet.
        foreach (AccumulatorScope scope in Enum.GetValues<AccumulatorScope>())
        {
            sb.AppendLine($"- {scope}: `{PropertyRegistry.GetAccumulatorNamespace(scope)}`");
        }
        sb.AppendLine();

        // When there are no keys, the key list is omitted entirely and the namespace list stands
        // alone.
        if (seen.Count > 0)
        {
            sb.AppendLine("Accumulator keys currently in use:");
            foreach ((string key, AccumulatorScope scope) in seen)
            {
                sb.AppendLine($"- `{key}` ({scope})");
            }
            sb.AppendLine();
        }
    }

    /// <summary>
    /// Emits the most recent OperationsEventType values observed on the append-only
    /// <see cref="OperationsEvent"/> stream.
    /// </summary>
    private async Task AppendRecentEventsAsync(StringBuilder sb, CancellationToken ct)
    {
        // The query ranks by SequenceNumber, using CreatedAt only to break ties, so "recent" means
        // the last 25 sequence positions even if timestamps disagree. There is no DeletedAt filter
        // here.
        List<(OperationsEventType EventType, DateTime CreatedAt)> recent = await _ctx.OperationsEvents
            .IgnoreQueryFilters()
            .AsNoTracking()
            .OrderByDescending(e => e.SequenceNumber)
            .ThenByDescending(e => e.CreatedAt)
            .Take(MaxRecentEvents)
            .Select(e => new ValueTuple<OperationsEventType, DateTime>(e.EventType, e.CreatedAt))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        sb.AppendLine("## Recent OperationsEvents (trigger-pattern reference)");
        sb.AppendLine("Event triggers (TriggerKind=Event) fire off these event types from the append-only stream.");
        sb.AppendLine();
        if (recent.Count > 0)
        {
            // Ties in frequency keep the order GroupBy produces, which is first appearance in the
            // newest-first list, so the most recent type wins a tie.
            foreach (IGrouping<OperationsEventType, (OperationsEventType EventType, DateTime CreatedAt)> g
                     in recent.GroupBy(e => e.EventType).OrderByDescending(g => g.Count()))
            {
                sb.AppendLine($"- {g.Key} (x{g.Count()})");
            }
            sb.AppendLine();
        }
        else
        {
            sb.AppendLine("No recent operations events recorded.");
            sb.AppendLine();
        }
    }

    /// <summary>Emits the built-in function catalogue the probability resolver understands.</summary>
    private static void AppendBuiltInCatalog(StringBuilder sb)
    {
        sb.AppendLine("## Layer-2 causal built-ins");
        sb.AppendLine("Available in `check`, `probabilityCondition`, and `Effect` value expressions (CR-7 / W3-S5):");
        sb.AppendLine();
        // Names come from BuiltInFunctions at call time, so the catalogue follows the resolver
        // without a second list to keep in sync.
        foreach (string name in BuiltInFunctions.GetCausalBuiltInNames())
        {
            sb.AppendLine($"- `{name}()`");
        }
        sb.AppendLine();
    }
}
