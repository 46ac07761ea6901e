/*
 * Runs one evolution cycle for an NPC persona within an ops session. The cycle is gated by a
 * feature flag and a step cadence. HarnessEvolver picks the next generation number and sorts the
 * injected passes by Kind. It then runs each pass against a shared HarnessEvolutionContext,
 * metering each pass and catching any failure so the remaining passes still run. Each pass asks an
 * IEvolutionProposalSource for a proposal and turns one slice of it into a compact JSON summary.
 * The three store passes also upsert subagent, skill or memory rows through the shared DbContext.
 * Nothing is written until HarnessEvolver appends an NpcEvolutionGeneration row and calls
 * SaveChangesAsync once.
 */
namespace NorraTia.Infrastructure.Services.Npc;

using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Operations.Npc;
using NorraTia.Domain.Enums;

/// <summary>
/// Shared serializer options for the JSON results the evolution passes return.
/// </summary>
internal static class EvolutionPassJson
{
    /// <summary>
    /// With WriteIndented off, each pass result serializes to a single line, which is the form
    /// stored in the generation row's pass columns.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new() { WriteIndented = false };
}

/// <summary>
/// v3.2 — Prompt-addendum pass. Asks the source for the AI's current proposal and surfaces
/// <see cref="EvolutionProposal.PromptAddendum"/> as a compact JSON line. Empty-addendum results
/// resolve to null.
/// </summary>
public sealed class PromptEvolutionPass : IHarnessEvolutionPass
{
    private readonly IEvolutionProposalSource _source;

    public PromptEvolutionPass(IEvolutionProposalSource source) => _source = source;

    /// <inheritdoc />
    public EvolutionPassKind Kind => EvolutionPassKind.Prompt;

    /// <inheritdoc />
    public async Task<string?> ExecuteAsync(HarnessEvolutionContext context, CancellationToken cancellationToken = default)
    {
        // The pass reads only PromptAddendum from the proposal and writes nothing to the database.
        var proposal = await _source.GetProposalAsync(context, cancellationToken);
        // A null, empty or whitespace-only addendum yields null, so the Prompt column of the
        // generation row is left null.
        if (string.IsNullOrWhiteSpace(proposal.PromptAddendum)) return null;

        // For generation 3 and addendum "  Be terse. ", this yields {"generation":3,"addendum":"Be
        // terse."}.
        return JsonSerializer.Serialize(
            new { generation = context.Generation, addendum = proposal.PromptAddendum.Trim() },
            EvolutionPassJson.Options);
    }
}

/// <summary>
/// v3.2 — Subagents pass. Upserts each <see cref="SubagentProposal"/> by
/// <c>(OpsSessionId, NpcPersonaId, Path)</c>; existing rows get <c>Mutate(...)</c> applied
/// and new paths <c>NpcSessionSubagent.Create</c>'d with <c>NpcStoreSource.Generated</c>.
/// </summary>
public sealed class SubagentsEvolutionPass : IHarnessEvolutionPass
{
    private readonly IEvolutionProposalSource _source;

    public SubagentsEvolutionPass(IEvolutionProposalSource source) => _source = source;

    /// <inheritdoc />
    public EvolutionPassKind Kind => EvolutionPassKind.Subagents;

    /// <inheritdoc />
    public async Task<string?> ExecuteAsync(HarnessEvolutionContext context, CancellationToken cancellationToken = default)
    {
        var proposal = await _source.GetProposalAsync(context, cancellationToken);
        // An empty subagent list returns null before any query runs, so an empty proposal costs no
        // database round trip.
        if (proposal.Subagents.Count == 0) return null;

        // Active rows for this session and persona are loaded once and matched in memory.
        // Soft-deleted rows are excluded, so a proposal reusing a deleted row's path creates a new
        // row.
        var existing = await context.Db.NpcSessionSubagents
            .Where(s => s.OpsSessionId == context.OpsSessionId
                     && s.NpcPersonaId == context.NpcPersonaId
                     && s.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var changedCount = 0;
        var insertedCount = 0;
        foreach (var p in proposal.Subagents)
        {
            // Paths match ordinally, so "Scout" and "scout" count as different subagents and the
            // second would be inserted as new.
            var hit = existing.FirstOrDefault(s =>
                string.Equals(s.Path, p.Path, StringComparison.Ordinal));
            if (hit is not null)
            {
                // Every field except Name is taken from the proposal. An existing row keeps its
                // name, and the reason records the generation, for example "ch-evolve gen 4".
                hit.Mutate(
                    reason: $"ch-evolve gen {context.Generation}",
                    mutatedBy: "harness-evolver",
                    newDescription: p.Description,
                    newDirective: p.Directive,
                    newSystemInstructions: p.SystemInstructions,
                    newReturnCondition: p.ReturnCondition,
                    newHandlerType: p.HandlerType,
                    newImportance: p.Importance);
                changedCount++;
                continue;
            }

            // New rows are only tracked on the shared context and are saved by HarnessEvolver's
            // single SaveChangesAsync. Each one is marked Generated and gets a fixed maxTurns of
            // 10.
            context.Db.NpcSessionSubagents.Add(NpcSessionSubagent.Create(
                organizationId: context.OrganizationId,
                opsSessionId: context.OpsSessionId,
                npcPersonaId: context.NpcPersonaId,
                path: p.Path,
                name: p.Name,
                description: p.Description,
                source: NpcStoreSource.Generated,
                handlerType: p.HandlerType,
                systemInstructions: p.SystemInstructions,
                directive: p.Directive,
                returnCondition: p.ReturnCondition,
                maxTurns: 10,
                importance: p.Importance,
                createdBy: "harness-evolver"));
            insertedCount++;
        }

        // The summary holds counts only, for example {"generation":4,"inserted":2,"mutated":1}.
        return JsonSerializer.Serialize(
            new { generation = context.Generation, inserted = insertedCount, mutated = changedCount },
            EvolutionPassJson.Options);
    }
}

/// <summary>v3.2 — Skills pass. Same shape as <see cref="SubagentsEvolutionPass"/>.</summary>
public sealed class SkillsEvolutionPass : IHarnessEvolutionPass
{
    private readonly IEvolutionProposalSource _source;

    public SkillsEvolutionPass(IEvolutionProposalSource source) => _source = source;

    /// <inheritdoc />
    public EvolutionPassKind Kind => EvolutionPassKind.Skills;

    /// <inheritdoc />
    public async Task<string?> ExecuteAsync(HarnessEvolutionContext context, CancellationToken cancellationToken = default)
    {
        var proposal = await _source.GetProposalAsync(context, cancellationToken);
        // As with subagents, an empty skills list returns null with no query.
        if (proposal.Skills.Count == 0) return null;

        var existing = await context.Db.NpcSessionSkills
            .Where(s => s.OpsSessionId == context.OpsSessionId
                     && s.NpcPersonaId == context.NpcPersonaId
                     && s.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var changedCount = 0;
        var insertedCount = 0;
        foreach (var p in proposal.Skills)
        {
            // Matching is against the active rows loaded above, using the same ordinal path rule
            // as the subagents pass.
            var hit = existing.FirstOrDefault(s =>
                string.Equals(s.Path, p.Path, StringComparison.Ordinal));
            if (hit is not null)
            {
                // Only description, effectiveness and importance change on an existing skill. Name
                // stays as it was on insert.
                hit.Mutate(
                    reason: $"ch-evolve gen {context.Generation}",
                    mutatedBy: "harness-evolver",
                    newDescription: p.Description,
                    newEffectiveness: p.Effectiveness,
                    newImportance: p.Importance);
                changedCount++;
                continue;
            }

            // New skills are tracked but not saved here, and they carry the proposal's importance
            // and effectiveness from the start.
            context.Db.NpcSessionSkills.Add(NpcSessionSkill.Create(
                organizationId: context.OrganizationId,
                opsSessionId: context.OpsSessionId,
                npcPersonaId: context.NpcPersonaId,
                path: p.Path,
                name: p.Name,
                description: p.Description,
                source: NpcStoreSource.Generated,
                importance: p.Importance,
                effectiveness: p.Effectiveness,
                createdBy: "harness-evolver"));
            insertedCount++;
        }

        // Uses the same inserted/mutated summary shape as the other store passes.
        return JsonSerializer.Serialize(
            new { generation = context.Generation, inserted = insertedCount, mutated = changedCount },
            EvolutionPassJson.Options);
    }
}

/// <summary>
/// v3.2 — Memory pass. Same shape as the other two passes but writes into
/// <c>NpcSessionMemory</c>; existing paths are updated through <c>UpdateContent</c>
/// (Content/Importance/StepNumber).
/// </summary>
public sealed class MemoryEvolutionPass : IHarnessEvolutionPass
{
    private readonly IEvolutionProposalSource _source;

    public MemoryEvolutionPass(IEvolutionProposalSource source) => _source = source;

    /// <inheritdoc />
    public EvolutionPassKind Kind => EvolutionPassKind.Memory;

    /// <inheritdoc />
    public async Task<string?> ExecuteAsync(HarnessEvolutionContext context, CancellationToken cancellationToken = default)
    {
        var proposal = await _source.GetProposalAsync(context, cancellationToken);
        // An empty memory list returns null and queries nothing.
        if (proposal.Memory.Count == 0) return null;

        var existing = await context.Db.NpcSessionMemory
            .Where(m => m.OpsSessionId == context.OpsSessionId
                     && m.NpcPersonaId == context.NpcPersonaId
                     && m.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var changedCount = 0;
        var insertedCount = 0;
        foreach (var p in proposal.Memory)
        {
            // Memory entries are matched by exact ordinal path among the session's undeleted
            // entries for this persona.
            var hit = existing.FirstOrDefault(m =>
                string.Equals(m.Path, p.Path, StringComparison.Ordinal));
            if (hit is not null)
            {
                // The current step number is passed in so the update records the step at which the
                // content changed. Title and location are left as first written.
                hit.UpdateContent(
                    newContent: p.Content,
                    currentStep: context.StepNumber,
                    mutatedBy: "harness-evolver",
                    reason: $"ch-evolve gen {context.Generation}",
                    newImportance: p.Importance);
                changedCount++;
                continue;
            }

            // A new memory records the current step as its last-modified step, and the proposal's
            // Title and LocationName are set only here.
            context.Db.NpcSessionMemory.Add(NpcSessionMemory.Create(
                organizationId: context.OrganizationId,
                opsSessionId: context.OpsSessionId,
                npcPersonaId: context.NpcPersonaId,
                path: p.Path,
                title: p.Title,
                content: p.Content,
                lastModifiedStep: context.StepNumber,
                locationName: p.LocationName,
                importance: p.Importance,
                createdBy: "harness-evolver"));
            insertedCount++;
        }

        // The memory summary mirrors the skills and subagents summaries.
        return JsonSerializer.Serialize(
            new { generation = context.Generation, inserted = insertedCount, mutated = changedCount },
            EvolutionPassJson.Options);
    }
}

/// <summary>
/// v3.2 — Default <see cref="IHarnessEvolver"/> implementation. Orchestrates the four passes
/// under one <c>NpcEvolutionGeneration</c> parent row. One pass throwing never disqualifies
/// the others: each pass result is persisted independently into the generation row, with a
/// failed pass's column NULL alongside a structured log line.
///
/// <para>Cadence resolution: the role short-code and era are used to look up
/// <c>EvolutionCadenceJson</c> on the catalog row; a missing row or null JSON is handed to
/// <c>EvolutionCadence.Parse</c> as null.</para>
/// </summary>
public class HarnessEvolver : IHarnessEvolver
{
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Holds the passes sorted by Kind, so passes always run in ascending enum order. If two passes
    /// share a Kind, both run and the later result replaces the earlier one in the results map.
    /// </summary>
    private readonly IReadOnlyList<IHarnessEvolutionPass> _passes;
    private readonly IFeatureFlagService _featureFlags;
    private readonly INpcMeteringService _metering;
    private readonly ILogger<HarnessEvolver> _logger;

    public HarnessEvolver(
        IApplicationDbContext context,
        IEnumerable<IHarnessEvolutionPass> passes,
        IFeatureFlagService featureFlags,
        INpcMeteringService metering,
        ILogger<HarnessEvolver> logger)
    {
        _context = context;

        // Order matters for parent-row read-back; deterministic Kind ordering keeps it stable
        // across runs and surfaces in the audit log in pass-1/2/3/4 order.
        _passes = passes.OrderBy(p => (int)p.Kind).ToList();
        _featureFlags = featureFlags;
        _metering = metering;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<HarnessEvolutionResult> EvolveAsync(
        HarnessEvolutionRequest request,
        CancellationToken cancellationToken = default)
    {
        // The flag check comes first, so when the evolver is off no cadence lookup, metering or
        // database work happens.
        if (!await _featureFlags.IsEnabledAsync("HarnessEvolver", cancellationToken))
            return HarnessEvolutionResult.Skipped("HarnessEvolver is OFF");

        var cadence = await ResolveCadenceAsync(request.RoleCode, request.Era, cancellationToken);
        // ForceRun skips the cadence check entirely. Otherwise the skip reason reports the three
        // cadence values that were used.
        if (!request.ForceRun && !cadence.ShouldFireAtStep(request.StepNumber))
            return HarnessEvolutionResult.Skipped($"step {request.StepNumber} is not an evolution step for cadence {cadence.WarmupEvery}/{cadence.WarmupUntilStep}/{cadence.SteadyEvery}");

        // Generation = max(prior_generation) + 1, scoped to this (session, persona). First
        // evolution => 1, ensuring the audit timeline reads naturally 1..N.
        var lastGeneration = await _context.NpcEvolutionLog
            .Where(g => g.OpsSessionId == request.OpsSessionId && g.NpcPersonaId == request.NpcPersonaId)
            .MaxAsync(g => (int?)g.Generation, cancellationToken) ?? 0;
        // The prior maximum is null when no generation rows exist, so the count starts at 0 + 1 =
        // 1. With generations 1 to 3 present, the next one is 4.
        var generation = lastGeneration + 1;

        // Every pass gets this same context, so all of them share one DbContext and one generation
        // number.
        var ctx = new HarnessEvolutionContext
        {
            Db = _context,
            OrganizationId = request.OrganizationId,
            OpsSessionId = request.OpsSessionId,
            NpcPersonaId = request.NpcPersonaId,
            RoleCode = request.RoleCode,
            Era = request.Era,
            StepNumber = request.StepNumber,
            Generation = generation,
        };

        // A null entry means either the pass proposed nothing or it threw. Only the succeeded and
        // failed lists tell the two cases apart.
        var passResults = new Dictionary<EvolutionPassKind, string?>();
        var succeeded  = new List<EvolutionPassKind>();
        var failed     = new List<EvolutionPassKind>();
        foreach (var pass in _passes)
        {
            // Each pass is independently meterable (PASS_PROMPT / PASS_SUBAGENTS / ...).
            await MeterPassAsync(request, pass.Kind, cancellationToken);

            try
            {
                // Metering runs before this try, so a failing pass is still metered. An exception
                // thrown by metering itself is not caught and ends the run before any row is
                // saved.
                passResults[pass.Kind] = await pass.ExecuteAsync(ctx, cancellationToken);
                succeeded.Add(pass.Kind);
            }
            catch (Exception ex)
            {
                // The failure is recorded and logged at warning level, and the loop moves on to
                // the next pass.
                failed.Add(pass.Kind);
                passResults[pass.Kind] = null;
                _logger.LogWarning(
                    ex,
                    "CH evolution {Pass} pass failed for persona {PersonaId} (session {SessionId}, gen {Generation}); isolated — other passes continue.",
                    pass.Kind, request.NpcPersonaId, request.OpsSessionId, generation);
            }
        }

        // Counts JSON snapshots the store sizes AFTER the run.
        var countsJson = await ComputeStoreCountsJsonAsync(request, cancellationToken);

        // GetValueOrDefault gives null for any kind with no registered pass, as well as for empty
        // or failed passes.
        var row = NorraTia.Domain.Entities.Operations.Npc.NpcEvolutionGeneration.Append(
            organizationId:        request.OrganizationId,
            opsSessionId:          request.OpsSessionId,
            npcPersonaId:          request.NpcPersonaId,
            generation:            generation,
            stepNumber:            request.StepNumber,
            storeCountsJson:       countsJson,
            passPromptResultJson:  passResults.GetValueOrDefault(EvolutionPassKind.Prompt),
            passSubagentsResultJson: passResults.GetValueOrDefault(EvolutionPassKind.Subagents),
            passSkillsResultJson:  passResults.GetValueOrDefault(EvolutionPassKind.Skills),
            passMemoryResultJson:  passResults.GetValueOrDefault(EvolutionPassKind.Memory),
            createdBy:             "harness-evolver");

        _context.NpcEvolutionLog.Add(row);
        // This one save commits the generation row together with every insert and mutation the
        // passes tracked on the shared context.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "CH evolution gen {Generation} for persona {PersonaId} (session {SessionId}, step {Step}): {Succeeded} ok, {Failed} failed.",
            generation, request.NpcPersonaId, request.OpsSessionId, request.StepNumber,
            succeeded.Count, failed.Count);

        // Evolved is true whenever the run got past the gates, even if every pass failed. Callers
        // must inspect FailedPasses to see the outcome.
        return new HarnessEvolutionResult
        {
            Evolved = true,
            Generation = generation,
            SucceededPasses = succeeded,
            FailedPasses = failed,
        };
    }

    private async Task<EvolutionCadence> ResolveCadenceAsync(
        string roleCode,
        RailroadEra era,
        CancellationToken cancellationToken)
    {
        // Catalog-first lookup; a missing row or null column is passed to
        // EvolutionCadence.Parse as null.
        var code = roleCode.Trim();
        // The role code is trimmed and must match exactly, along with the era, on an undeleted
        // catalog row. The row is read with AsNoTracking, so it is never part of the later save.
        var catalog = await _context.NpcRoleBehaviorCatalogs
            .AsNoTracking()
            .FirstOrDefaultAsync(
                c => c.RoleCode == code
                     && c.Era == era
                     && c.DeletedAt == null,
                cancellationToken);

        // Without a matching row, Parse receives null and decides what cadence that gives.
        return EvolutionCadence.Parse(catalog?.EvolutionCadenceJson);
    }

    private async Task<string> ComputeStoreCountsJsonAsync(
        HarnessEvolutionRequest request,
        CancellationToken cancellationToken)
    {
        // The three counts are separate queries filtered the same way as the passes' loads: this
        // session, this persona, not soft-deleted.
        var skillCount = await _context.NpcSessionSkills
            .CountAsync(s => s.OpsSessionId == request.OpsSessionId
                          && s.NpcPersonaId == request.NpcPersonaId
                          && s.DeletedAt == null, cancellationToken);
        var subagentCount = await _context.NpcSessionSubagents
            .CountAsync(s => s.OpsSessionId == request.OpsSessionId
                          && s.NpcPersonaId == request.NpcPersonaId
                          && s.DeletedAt == null, cancellationToken);
        var memoryCount = await _context.NpcSessionMemory
            .CountAsync(m => m.OpsSessionId == request.OpsSessionId
                          && m.NpcPersonaId == request.NpcPersonaId
                          && m.DeletedAt == null, cancellationToken);

        // Produces, for example, {"skills":5,"subagents":2,"memory":12}. This uses the default
        // serializer options, which are also compact.
        return JsonSerializer.Serialize(new { skills = skillCount, subagents = subagentCount, memory = memoryCount });
    }

    /// <summary>
    /// Each meter record names the persona, its role and a per-pass operation code, always at the
    /// Haiku model tier.
    /// </summary>
    private Task MeterPassAsync(HarnessEvolutionRequest request, EvolutionPassKind kind, CancellationToken cancellationToken)
        => _metering.RecordInteractionAsync(new NpcInteractionRecord
        {
            OrganizationId = request.OrganizationId,
            NpcPersonaId = request.NpcPersonaId,
            Role = request.NpcRole,
            ModelTier = NorraTia.Domain.Enums.NpcModelTier.Haiku,
            InteractionType = OperationCodeForPass(kind),
        }, cancellationToken);

    /// <summary>
    /// Each known pass kind maps to its own code, and any other value falls back to NPC_MESSAGE.
    /// </summary>
    private static string OperationCodeForPass(EvolutionPassKind kind) => kind switch
    {
        EvolutionPassKind.Prompt    => "OP_NPC_EVOLVE_PROMPT",
        EvolutionPassKind.Subagents => "OP_NPC_EVOLVE_SUBAGENTS",
        EvolutionPassKind.Skills    => "OP_NPC_EVOLVE_SKILLS",
        EvolutionPassKind.Memory    => "OP_NPC_EVOLVE_MEMORY",
        _ => "NPC_MESSAGE",
    };
}
