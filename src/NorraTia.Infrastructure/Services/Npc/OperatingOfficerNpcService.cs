/*
 * Gives the division's top NPC operations officer its behaviour. Division reviews, priority
 * directives, escalation rulings and free-form chat go through the injected agent service, while
 * resource allocation is plain arithmetic with no agent call. Every agent-backed method first
 * builds an NpcContext from the DivisionResourceContext. The review and chat paths also attach a
 * division-state prompt as role-specific context. Agent replies are parsed into structured values:
 * actions from a review, a disposition from an escalation ruling. The only state the class holds
 * is the services passed to its constructor, so calls need no particular order.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Npc;

/// <summary>
/// The top NPC operations authority (Division Operating Office service). Where the
/// DispatcherNpcService coordinates trains hour-to-hour and the yardmaster runs a yard, the
/// Operating Officer weighs the whole division: competing demands, a shared pool of power,
/// crews and capital, and the choice to pull a divisional lever or escalate.
///
/// Built on the shared <see cref="INpcAgentService"/> persona interface. Deterministic
/// allocation math lives here too, so allocation is reproducible without an LLM call per grant.
/// </summary>
public class OperatingOfficerNpcService : IOperatingOfficerNpcService
{
    /// <summary>
    /// Every agent-backed method sends its request through this service; allocation never uses it.
    /// </summary>
    private readonly INpcAgentService _agentService;
    private readonly NpcPromptBuilder _promptBuilder;
    private readonly Microsoft.Extensions.Logging.ILogger<OperatingOfficerNpcService> _logger;

    public OperatingOfficerNpcService(
        INpcAgentService agentService,
        NpcPromptBuilder promptBuilder,
        Microsoft.Extensions.Logging.ILogger<OperatingOfficerNpcService> logger)
    {
        _agentService = agentService;
        _promptBuilder = promptBuilder;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<OperatingOfficerDecisionResult> ReviewDivisionAsync(
        NpcPersona officer,
        DivisionResourceContext division,
        CancellationToken cancellationToken = default)
    {
        // Timing covers context building, the agent call and action parsing. The stopwatch is read
        // only on the success path, so error results carry no response time.
        var sw = Stopwatch.StartNew();
        try
        {
            var npcContext = BuildNpcContext(officer, division);
            var assignment = BuildAssignment(officer, division);
            // The with expression yields a new context whose role-specific section is the division
            // resource picture built from the same division snapshot.
            npcContext = npcContext with
            {
                RoleSpecificContext = BuildDivisionStatePrompt(division)
            };

            var result = await _agentService.MakeDecisionAsync(officer, assignment, npcContext, cancellationToken);
            // When the agent reports failure without a message, a fixed fallback text is used so
            // the error result is never empty.
            if (!result.Success)
                return OperatingOfficerDecisionResult.Error(result.ErrorMessage ?? "Division review failed");

            // Parsing runs in two stages: the raw actions text becomes a list of strings, which
            // ParseActions then classifies and numbers in order.
            var actions = ParseActions(ParseActionsJson(result.Actions));

            sw.Stop();
            return new OperatingOfficerDecisionResult
            {
                Success = true,
                Summary = result.Decision,
                Actions = actions,
                CreditsCharged = result.CreditsCharged,
                ModelUsed = result.ModelUsed,
                ResponseTimeMs = (int)sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is logged with the officer id and returned as
            // an error result rather than rethrown.
            _logger.LogError(ex, "Failed to review division for operating officer {Id}", officer.Id);
            return OperatingOfficerDecisionResult.Error($"Division review failed: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public Task<ResourceAllocationResult> AllocateResourcesAsync(
        NpcPersona officer,
        ResourceAllocationRequest request,
        DivisionResourceContext division,
        CancellationToken cancellationToken = default)
    {
        // Runs synchronously and hands back an already completed task; the officer and
        // cancellation token are not consulted. Lower Priority values are served first. Example
        // with a pool of 5: B (priority 1, commitment, 4) is served before A (priority 1, 3), then
        // C (priority 2, 2). B gets 4, A gets the last 1 and is partial, and C is reached with
        // nothing left. The reasoning reads "Allocated 5/5 ... 2 demand(s) unmet".
        try
        {
            // Deterministic, priority-ordered allocation. At equal priority, service commitments
            // are served first; whatever the pool cannot cover is reported as unmet.
            var demands = division.Demands
                .Where(d => d.Kind == request.Kind)
                .OrderBy(d => d.Priority)
                .ThenByDescending(d => d.IsServiceCommitment)
                .ToList();

            // A pool of zero or less makes every matching demand unmet with no grants at all.
            var remaining = request.PoolSize;
            var grants = new List<ResourceGrant>();
            var unmet = new List<string>();

            foreach (var demand in demands)
            {
                // A demand reached after the pool is exhausted is listed as unmet but gets no
                // grant entry.
                if (remaining <= 0)
                {
                    unmet.Add(demand.DemandId);
                    continue;
                }

                // A demand only partly covered takes everything that remains, which drives the
                // pool to zero for every later demand.
                var granted = Math.Min(demand.Quantity, remaining);
                remaining -= granted;
                grants.Add(new ResourceGrant
                {
                    DemandId = demand.DemandId,
                    QuantityGranted = granted,
                    FullyMet = granted >= demand.Quantity
                });

                // A partial grant shows up in both lists, as a grant with FullyMet false and as an
                // unmet id.
                if (granted < demand.Quantity)
                    unmet.Add(demand.DemandId);
            }

            return Task.FromResult(new ResourceAllocationResult
            {
                Success = true,
                Kind = request.Kind,
                Grants = grants,
                UnmetDemandIds = unmet,
                PoolRemaining = remaining,
                Reasoning = $"Allocated {request.PoolSize - remaining}/{request.PoolSize} {request.Kind} unit(s) " +
                            $"by priority; {unmet.Count} demand(s) unmet."
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to allocate {Kind} for division {Division}", request.Kind, division.DivisionName);
            return Task.FromResult(ResourceAllocationResult.Error($"Allocation failed: {ex.Message}"));
        }
    }

    /// <inheritdoc />
    public async Task<PriorityDirectiveResult> SetPriorityDirectiveAsync(
        NpcPersona officer,
        OperatingObjective objective,
        DivisionResourceContext division,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var npcContext = BuildNpcContext(officer, division);
            // The operating ratio is formatted with F0, so 87.6 is shown as 88%.
            var prompt =
                $"Set the division's operating priority to {objective}. " +
                $"Operating ratio is {division.OperatingRatio:F0}%. " +
                "Issue a clear one-sentence directive to the supervisors, in character.";

            // A new conversation with an empty session id is created for each directive, so the
            // prompt carries only this request and the NPC context.
            var conversation = NpcSessionConversation.Create(
                officer.OrganizationId, Guid.Empty, officer.Id, null, division.GameTime, null, null);
            var result = await _agentService.SendMessageAsync(
                officer,
                conversation,
                prompt,
                npcContext,
                cancellationToken);

            // The result reports success even when the agent call fails or returns blank text. In
            // that case a canned directive naming the objective is used, and the credits the agent
            // reported are still passed through.
            return new PriorityDirectiveResult
            {
                Success = true,
                Objective = objective,
                Directive = result.Success && !string.IsNullOrWhiteSpace(result.Response)
                    ? result.Response
                    : $"Division priority set to {objective}.",
                CreditsCharged = result.CreditsCharged
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set priority directive {Objective}", objective);
            return PriorityDirectiveResult.Error($"Directive failed: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<EscalationRulingResult> ResolveEscalationAsync(
        NpcPersona officer,
        EscalationItem escalation,
        DivisionResourceContext division,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A safety-implicated escalation is never weighed on cost grounds; it is approved.
            if (escalation.SafetyImplication)
            {
                return new EscalationRulingResult
                {
                    Success = true,
                    EscalationId = escalation.EscalationId,
                    Disposition = EscalationDisposition.Approve,
                    Ruling = $"Safety implication on {escalation.EscalationId} — approved; back the safe call.",
                    CreditsCharged = 0
                };
            }

            // Only non-safety escalations reach the agent; the safety branch above returns without
            // a call and charges no credits.
            var npcContext = BuildNpcContext(officer, division);
            var prompt =
                $"Escalation from {escalation.FromRole}: {escalation.Issue} (severity {escalation.Severity}). " +
                $"Rule on it — approve, deny, send back, or kick to corporate — and explain in two sentences.";
            var conversation = NpcSessionConversation.Create(
                officer.OrganizationId, Guid.Empty, officer.Id, null, division.GameTime, null, null);
            var result = await _agentService.SendMessageAsync(
                officer,
                conversation,
                prompt,
                npcContext,
                cancellationToken);

            // A failed agent call or an empty reply yields an error rather than a ruling, so the
            // default Approve never stands in for an unreviewed escalation.
            if (!result.Success || string.IsNullOrWhiteSpace(result.Response))
                return EscalationRulingResult.Error("Escalation ruling failed");
            // The disposition comes from keyword matching on the persona's free text, while the
            // full reply is kept as the ruling.
            var disposition = InferDisposition(result.Response);
            return new EscalationRulingResult
            {
                Success = true,
                EscalationId = escalation.EscalationId,
                Disposition = disposition,
                Ruling = result.Response,
                CreditsCharged = result.CreditsCharged
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to resolve escalation {Esc}", escalation.EscalationId);
            return EscalationRulingResult.Error($"Escalation ruling failed: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<NpcResponseResult> HandleMessageAsync(
        NpcPersona officer,
        string message,
        DivisionResourceContext division,
        CancellationToken cancellationToken = default)
    {
        // Unlike the other agent-backed methods, this one has no try/catch, so exceptions from
        // context building or the agent call reach the caller.
        var npcContext = BuildNpcContext(officer, division);
        npcContext = npcContext with
        {
            RoleSpecificContext = BuildDivisionStatePrompt(division)
        };
        var conversation = NpcSessionConversation.Create(
            officer.OrganizationId, Guid.Empty, officer.Id, null, division.GameTime, null, null);
        return await _agentService.SendMessageAsync(officer, conversation, message, npcContext, cancellationToken);
    }

    /// <inheritdoc />
    public IReadOnlyList<OperatingOfficerTool> GetAvailableTools(RailroadEra era)
    {
        // These four tools are offered in every era; each branch below appends two or three
        // era-specific tools.
        var tools = new List<OperatingOfficerTool>
        {
            new() { Name = "DivisionScorecard", Description = "Review service, cost, and safety metrics for the division" },
            new() { Name = "ResourceAllocationBoard", Description = "Allocate power, crews, and capital across demands" },
            new() { Name = "PriorityDirective", Description = "Issue the division's operating priority directive" },
            new() { Name = "EscalationDesk", Description = "Rule on escalations from subordinate supervisors" }
        };

        // The 1870s and 1880s share telegraph-era tools. The 1900s get teletype and telephone, and
        // every other era falls through to the computer-era set.
        if (era is RailroadEra.Brass1870s or RailroadEra.Brass1880s)
        {
            tools.Add(new() { Name = "MorningReport", Description = "Read the morning operating report by wire" });
            tools.Add(new() { Name = "Telegraph", Description = "Wire directives to division offices" });
            return tools.AsReadOnly();
        }

        if (era == RailroadEra.Mechanical1900s)
        {
            tools.Add(new() { Name = "TeletypeReport", Description = "Teletype operating reports and directives" });
            tools.Add(new() { Name = "Telephone", Description = "Phone the division offices and corporate" });
            return tools.AsReadOnly();
        }

        // Later eras: computer-based dashboard, forecasting and email.
        tools.Add(new() { Name = "OperatingDashboard", Description = "Real-time computer operating dashboard" });
        tools.Add(new() { Name = "DemandForecast", Description = "Traffic and resource demand forecast" });
        tools.Add(new() { Name = "Email", Description = "Coordinate with corporate and subordinates by email" });
        return tools.AsReadOnly();
    }

    /// <summary>Map free-form persona text to a structured disposition.</summary>
    private static EscalationDisposition InferDisposition(string? response)
    {
        // Checks run in a fixed order and the first match wins. "Deny and escalate to corporate"
        // therefore yields EscalateToCorporate, and a reply with none of the keywords is treated
        // as Approve.
        var text = (response ?? string.Empty).ToLowerInvariant();
        if (text.Contains("corporate") || text.Contains("escalate"))
            return EscalationDisposition.EscalateToCorporate;
        if (text.Contains("deny") || text.Contains("denied") || text.Contains("turn it down"))
            return EscalationDisposition.Deny;
        // The word "subordinate" alone is enough to defer, so any reply that mentions subordinates
        // and does not hit an earlier check maps here.
        if (text.Contains("send back") || text.Contains("subordinate") || text.Contains("defer") || text.Contains("their call"))
            return EscalationDisposition.DeferToSubordinate;
        return EscalationDisposition.Approve;
    }

    private static NpcContext BuildNpcContext(NpcPersona officer, DivisionResourceContext division)
    {
        // Demands are listed by ascending priority, one indented line each, with service
        // commitments tagged. With no demands the field is null rather than an empty string.
        var demandsSummary = division.Demands.Any()
            ? string.Join('\n', division.Demands.OrderBy(d => d.Priority)
                .Select(d => $"  [{d.Priority}] {d.Description} — {d.Quantity} {d.Kind}" + (d.IsServiceCommitment ? " [service commitment]" : "")))
            : null;
        // Escalations keep their input order, and safety-implicated ones are tagged so the persona
        // can see them.
        var escalations = division.OpenEscalations.Any()
            ? string.Join('\n', division.OpenEscalations.Select(e => $"  {e.EscalationId} from {e.FromRole}: {e.Issue}" + (e.SafetyImplication ? " [SAFETY]" : "")))
            : null;

        var issues = new StringBuilder();
        issues.AppendLine($"Power: {division.AvailablePowerUnits}, Crews: {division.AvailableCrews}, " +
                          $"Operating ratio: {division.OperatingRatio:F0}%.");

        // The general NpcContext fields are reused for division data: ActiveTrains carries the
        // demand list and PendingOrders the open escalations.
        return new NpcContext
        {
            GameTime = division.GameTime,
            Era = division.Era,
            Location = division.DivisionName,
            ActiveTrains = demandsSummary,
            PendingOrders = escalations,
            CurrentIssues = issues.ToString()
        };
    }

    private static NpcSessionAssignment BuildAssignment(NpcPersona officer, DivisionResourceContext division)
    {
        // The job id is the division name prefixed with "OO-". The session id is empty and traffic
        // is fixed at Heavy whatever the division's actual load.
        return NpcSessionAssignment.Create(
            organizationId: officer.OrganizationId,
            opsSessionId: Guid.Empty,
            jobId: $"OO-{division.DivisionName}",
            jobName: $"Operating Officer - {division.DivisionName}",
            role: NpcRole.OperatingOfficer,
            trafficLevel: TrafficLevel.Heavy,
            npcPersonaId: officer.Id,
            location: division.DivisionName);
    }

    /// <summary>
    /// Builds a markdown-headed block that ReviewDivisionAsync and HandleMessageAsync set as the
    /// context's role-specific section.
    /// </summary>
    private static string BuildDivisionStatePrompt(DivisionResourceContext division)
    {
        var prompt = new StringBuilder();
        prompt.AppendLine("## Division Resource Picture");
        prompt.AppendLine($"Division: {division.DivisionName}");
        prompt.AppendLine($"Standing objective: {division.CurrentObjective}");
        // The budget uses N0, so 12500.4 renders with grouping separators and no decimals, as
        // $12,500 in a culture that uses commas.
        prompt.AppendLine($"Available — power: {division.AvailablePowerUnits}, crews: {division.AvailableCrews}, " +
                          $"budget: ${division.DiscretionaryBudget:N0}");
        prompt.AppendLine($"Operating ratio: {division.OperatingRatio:F0}%");
        prompt.AppendLine($"Competing demands: {division.Demands.Count}, open escalations: {division.OpenEscalations.Count}");

        return prompt.ToString();
    }

    private static List<string> ParseActionsJson(string? actionsJson)
    {
        // Null, empty or whitespace input yields no actions at all.
        if (string.IsNullOrWhiteSpace(actionsJson))
            return new List<string>();

        try
        {
            var doc = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(actionsJson);
            if (doc.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                // String elements are unwrapped and other elements keep their raw JSON text, so
                // ["Allocate power", 3] gives "Allocate power" and "3". Elements that end up empty
                // are dropped.
                return doc.EnumerateArray()
                    .Select(e => e.ValueKind == System.Text.Json.JsonValueKind.String
                        ? e.GetString() ?? ""
                        : e.ToString())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
            }
            // Valid JSON that is not an array, such as an object, is kept whole as a single
            // action.
            return new List<string> { actionsJson };
        }
        catch (System.Text.Json.JsonException)
        {
            // Text that is not valid JSON is likewise treated as one free-text action.
            return new List<string> { actionsJson };
        }
    }

    private static List<OperatingOfficerAction> ParseActions(List<string> rawActions)
    {
        var actions = new List<OperatingOfficerAction>();
        // Priorities are 1-based and follow the list order, so the first action the agent returned
        // gets priority 1.
        var priority = 1;

        foreach (var action in rawActions)
        {
            // Cases are tried top to bottom, so "Escalate resource dispute" becomes
            // AllocateResources because "resource" is checked before "escalat".
            var actionType = action.ToLowerInvariant() switch
            {
                var s when s.Contains("allocate") || s.Contains("assign power") || s.Contains("resource") => "AllocateResources",
                var s when s.Contains("priorit") || s.Contains("directive") || s.Contains("objective") => "SetPriority",
                var s when s.Contains("escalat") || s.Contains("rule") || s.Contains("approve") || s.Contains("deny") => "ResolveEscalation",
                _ => "General"
            };

            actions.Add(new OperatingOfficerAction
            {
                ActionType = actionType,
                Priority = priority++,
                Description = action
            });
        }

        return actions;
    }
}
