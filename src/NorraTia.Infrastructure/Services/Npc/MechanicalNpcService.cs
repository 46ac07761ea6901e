/*
 * Runs a railroad mechanical desk for an NPC officer: it evaluates the whole desk, classifies
 * single defects into bad-order dispositions, sequences the shop repair queue, gates release to
 * service, relays free-form messages and lists era-specific tools. Defect disposition, queue order
 * and release are decided by fixed rules in this class. The agent service is called only for the
 * desk decision, chat replies and the in-character reasoning on non-mandatory dispositions.
 * BuildNpcContext turns the desk into the NpcContext that every agent call receives.
 * EvaluateDeskAsync, ClassifyDefectAsync, PrioritizeShopQueueAsync and ReleaseToServiceAsync log
 * exceptions and return error results instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using BdAction = NorraTia.Application.Interfaces.MechanicalAction;

namespace NorraTia.Infrastructure.Services.Npc;

/// <summary>
/// Mechanical Department NPC service: rule-based disposition with reasoning
/// narrated by the officer persona. Mandatory set-outs are non-negotiable rules; the LLM only
/// supplies the in-character explanation.
/// </summary>
public class MechanicalNpcService : IMechanicalNpcService
{
    private readonly INpcAgentService _agentService;
    private readonly NpcPromptBuilder _promptBuilder;
    private readonly ILogger<MechanicalNpcService> _logger;

    public MechanicalNpcService(INpcAgentService agentService, NpcPromptBuilder promptBuilder,
        ILogger<MechanicalNpcService> logger)
    {
        _agentService = agentService;
        _promptBuilder = promptBuilder;
        _logger = logger;
    }

    /// <summary>
    /// Builds the context and assignment, then hands them to the agent for one decision. The
    /// agent's action payload is parsed in two stages: first into strings by ParseActionsJson, then
    /// into typed actions by ParseActions.
    /// </summary>
    public async Task<MechanicalDecisionResult> EvaluateDeskAsync(NpcPersona officer,
        MechanicalDeskContext desk, CancellationToken cancellationToken = default)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var context = BuildNpcContext(officer, desk);
            var assignment = BuildAssignment(officer, desk);

            // BuildNpcContext leaves RoleSpecificContext unset, so the desk summary is added here
            // through a with expression that yields a modified copy.
            context = context with
            {
                RoleSpecificContext = BuildDeskStatePrompt(desk)
            };

            var decision = await _agentService.MakeDecisionAsync(officer, assignment, context, cancellationToken);
            if (!decision.Success)
            {
                // A failed decision with no message still yields a readable error.
                return MechanicalDecisionResult.Error(decision.ErrorMessage ?? "Desk evaluation failed");
            }

            var actions = ParseActions(ParseActionsJson(decision.Actions));

            // Timing covers both context building and the agent call, and it is reported only on
            // the success path.
            sw.Stop();
            return new MechanicalDecisionResult
            {
                Success = true,
                Summary = decision.Decision,
                Actions = actions,
                CreditsCharged = decision.CreditsCharged,
                ModelUsed = decision.ModelUsed,
                ResponseTimeMs = (int)sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to evaluate mechanical desk for {Id}", officer.Id);
            return MechanicalDecisionResult.Error("Desk evaluation failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Fixes the disposition by rule before the agent is involved, so the agent's text can never
    /// change a set-out.
    /// </summary>
    public async Task<BadOrderDispositionResult> ClassifyDefectAsync(NpcPersona officer,
        DefectReport defect, MechanicalDeskContext desk, CancellationToken cancellationToken = default)
    {
        try
        {
            // Hard rule: critical defects, and safety-appliance / brake / truck defects at
            // Major or worse, are always set out.
            bool mandatorySetOut = defect.Severity == MechanicalSeverity.Critical ||
                (defect.IsSafetyAppliance && defect.Severity >= MechanicalSeverity.Major) ||
                ((defect.DefectType == MechanicalDefectType.Brake ||
                  defect.DefectType == MechanicalDefectType.Truck) &&
                 defect.Severity >= MechanicalSeverity.Major);

            BadOrderDisposition disposition;
            string? restriction = null;

            if (mandatorySetOut)
            {
                disposition = BadOrderDisposition.SetOutMandatory;
            }
            else if (defect.Severity == MechanicalSeverity.Major)
            {
                disposition = BadOrderDisposition.SetOutRequired;
                restriction = defect.IsLoaded
                    ? "Reduced speed; next available repair point"
                    : "Move empty for repair";
            }
            else if (defect.Severity is MechanicalSeverity.Moderate or MechanicalSeverity.Minor)
            {
                // Moderate and Minor defects leave restriction null.
                disposition = BadOrderDisposition.SetOutRecommended;
            }
            else
            {
                // Any severity other than Critical, Major, Moderate or Minor lands here, and
                // restriction still stays null.
                disposition = BadOrderDisposition.RunWithRestriction;
            }

            // Narrate the call through the officer persona
            int charged = 0;
            string reasoning;
            // Only non-mandatory dispositions call the agent. Mandatory ones charge nothing and
            // always get fixed wording.
            if (!mandatorySetOut)
            {
                var context = BuildNpcContext(officer, desk);
                var prompt = $"Defect on {defect.EquipmentId}: {defect.DefectType}/{defect.Severity}. " +
                             $"Proposed disposition: {disposition}. " +
                             "Explain the call in character in two sentences.";

                // A fresh conversation is built for each call, tied to the officer and the desk
                // game time.
                var conversation = NpcSessionConversation.Create(
                    officer.OrganizationId, Guid.Empty, officer.Id, null,
                    desk.GameTime, null, null);

                var response = await _agentService.SendMessageAsync(officer, conversation, prompt, context, cancellationToken);
                // If the agent fails or returns blank text, the fallback reads like
                // "SetOutRecommended for X." Credits are still taken from the response in that
                // case.
                reasoning = response.Success && !string.IsNullOrWhiteSpace(response.Response)
                    ? response.Response
                    : $"{disposition} for {defect.EquipmentId}.";
                charged = response.CreditsCharged;
            }
            else
            {
                // Mandatory set-out uses deterministic text, no credits charged
                reasoning = $"Mandatory bad-order set-out: {defect.DefectType}/{defect.Severity}" +
                    (defect.IsSafetyAppliance ? " (safety appliance)" : "") +
                    $" on {defect.EquipmentId}.";
            }

            return new BadOrderDispositionResult
            {
                Success = true,
                EquipmentId = defect.EquipmentId,
                Disposition = disposition,
                MandatorySetOut = mandatorySetOut,
                RestrictionApplied = restriction,
                Reasoning = reasoning,
                CreditsCharged = charged
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to classify defect on {Equip}", defect.EquipmentId);
            return BadOrderDispositionResult.Error("Classification failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Ordering is done entirely in code with no agent call: revenue-blocking items come first
    /// (true sorts above false), then higher severity, then the earliest QueuedAt. For example,
    /// with capacity 2, item A (blocks revenue, Minor), B (Critical, queued later) and C (Critical,
    /// queued earlier) sequence as A, C, B. A and C get slots; B does not.
    /// </summary>
    public Task<ShopQueueResult> PrioritizeShopQueueAsync(NpcPersona officer,
        MechanicalDeskContext desk, CancellationToken cancellationToken = default)
    {
        try
        {
            var ordered = desk.ShopQueue
                .OrderByDescending(i => i.BlocksRevenueService)
                .ThenByDescending(i => i.Severity)
                .ThenBy(i => i.QueuedAt)
                .Select((item, idx) => new ShopQueueEntry
                {
                    Sequence = idx + 1,
                    EquipmentId = item.EquipmentId,
                    Severity = item.Severity,
                    AssignedToSlot = idx < desk.ShopCapacity
                })
                .ToList();

            // With capacity 2 and three items, inWork is 2 and SlotsAvailable is 0. With capacity
            // 4 and one item, inWork is 1 and SlotsAvailable is 3.
            int inWork = Math.Min(desk.ShopCapacity, ordered.Count);
            return Task.FromResult(new ShopQueueResult
            {
                Success = true,
                Ordered = ordered,
                SlotsAvailable = Math.Max(0, desk.ShopCapacity - inWork),
                Narrative = $"Sequenced {ordered.Count} shop item(s); {inWork}/{desk.ShopCapacity} slots in work."
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to prioritize shop queue at {Shop}", desk.ShopName);
            return Task.FromResult(ShopQueueResult.Error("Shop queue failed: " + ex.Message));
        }
    }

    /// <summary>
    /// The checks run in order and the first failure wins. A request with both an open safety
    /// repair and a failed test is refused only for the safety repair.
    /// </summary>
    public Task<ReleaseToServiceResult> ReleaseToServiceAsync(NpcPersona officer,
        ReleaseRequest request, MechanicalDeskContext desk, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!request.SafetyRepairComplete)
            {
                return Task.FromResult(ReleaseToServiceResult.Refused(
                    request.EquipmentId, $"{request.EquipmentId} cannot be released — safety repair outstanding."));
            }
            if (!request.RequiredTestPassed)
            {
                // A blank TestType is reported generically as "required test".
                var testLabel = string.IsNullOrWhiteSpace(request.TestType) ? "required test" : request.TestType;
                return Task.FromResult(ReleaseToServiceResult.Refused(
                    request.EquipmentId, $"{request.EquipmentId} cannot be released — {testLabel} not passed."));
            }

            return Task.FromResult(new ReleaseToServiceResult
            {
                Success = true,
                Released = true,
                EquipmentId = request.EquipmentId,
                Narrative = $"{request.EquipmentId} released to service — repairs complete and test passed."
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to release {Equip}", request.EquipmentId);
            return Task.FromResult(ReleaseToServiceResult.Error("Release failed: " + ex.Message));
        }
    }

    /// <summary>
    /// Uses the same context and desk summary as EvaluateDeskAsync but has no try/catch, so
    /// exceptions from the agent reach the caller.
    /// </summary>
    public async Task<NpcResponseResult> HandleMessageAsync(NpcPersona officer, string message,
        MechanicalDeskContext desk, CancellationToken cancellationToken = default)
    {
        var context = BuildNpcContext(officer, desk);
        context = context with
        {
            RoleSpecificContext = BuildDeskStatePrompt(desk)
        };

        var conversation = NpcSessionConversation.Create(
            officer.OrganizationId, Guid.Empty, officer.Id, null,
            desk.GameTime, null, null);

        return await _agentService.SendMessageAsync(officer, conversation, message, context, cancellationToken);
    }

    /// <summary>
    /// Four core tools are always returned. The 1880s and 1900s eras add a defect-card file and the
    /// telegraph, the 1920s adds a card file and the telephone, and every other era gets the three
    /// computer-era tools. The result therefore holds six or seven entries.
    /// </summary>
    public IReadOnlyList<MechanicalTool> GetAvailableTools(RailroadEra era)
    {
        var tools = new List<MechanicalTool>
        {
            new() { Name = "BadOrderDesk", Description = "Classify reported defects and issue bad-order tags" },
            new() { Name = "ShopQueueBoard", Description = "Prioritize and assign the shop repair queue" },
            new() { Name = "ReleaseAuthority", Description = "Authorize release of repaired equipment to service" },
            new() { Name = "InspectionProgram", Description = "Schedule periodic / FRA inspections across the fleet" }
        };

        // Era-appropriate record-keeping
        if (era == RailroadEra.Classic1880s || era == RailroadEra.Established1900s)
        {
            tools.Add(new() { Name = "DefectCardFile", Description = "Manual defect-card and bad-order book" });
            tools.Add(new() { Name = "Telegraph", Description = "Wire shop and road for defect coordination" });
        }
        else if (era == RailroadEra.Superpower1920s)
        {
            tools.Add(new() { Name = "DefectCardFile", Description = "Defect cards transitioning to keypunch records" });
            tools.Add(new() { Name = "Telephone", Description = "Coordinate shop and road by phone" });
        }
        else
        {
            tools.Add(new() { Name = "UmlerLookup", Description = "UMLER equipment registry lookup" });
            tools.Add(new() { Name = "MechanicalManagementSystem", Description = "Computer bad-order / shop-management system" });
            tools.Add(new() { Name = "WaysideDetectorFeed", Description = "Wayside hot-box / dragging-equipment detector feed" });
        }

        return tools.AsReadOnly();
    }

    // ==================== Prompt / Parsing Helpers ====================

    private static NpcContext BuildNpcContext(NpcPersona officer, MechanicalDeskContext desk)
    {
        // Reported defects become one indented line each in ActiveTrains; an empty list gives null
        // rather than an empty string.
        var defectInfo = desk.ReportedDefects.Any()
            ? string.Join("\n", desk.ReportedDefects.Select(d =>
                $"  {d.EquipmentId}: {d.DefectType}/{d.Severity}" +
                (d.IsSafetyAppliance ? " [safety appliance]" : "") +
                (d.IsHazmat ? " [HAZMAT]" : "")))
            : null;

        // The queue is listed here by severity alone, which differs from the sequencing used in
        // PrioritizeShopQueueAsync.
        var queueInfo = desk.ShopQueue.Any()
            ? string.Join("\n", desk.ShopQueue.OrderByDescending(i => i.Severity)
                .Select(i => $"  {i.EquipmentId}: {i.Severity}, ~{i.EstimatedRepairHours}h" +
                    (i.InWork ? " [in work]" : "") +
                    (i.BlocksRevenueService ? " [blocks revenue]" : "")))
            : null;

        // This counts Critical defects and safety-appliance defects at Major or above. The Brake
        // and Truck clause from ClassifyDefectAsync is not included, so this figure can be lower
        // than the number of defects that method marks mandatory.
        var mandatorySetOuts = desk.ReportedDefects.Count(d =>
            d.Severity == MechanicalSeverity.Critical ||
            (d.IsSafetyAppliance && d.Severity >= MechanicalSeverity.Major));
        var currentIssues = new StringBuilder();
        // CurrentIssues stays null unless at least one such defect exists.
        if (mandatorySetOuts > 0)
        {
            currentIssues.AppendLine($"{mandatorySetOuts} defect(s) require a mandatory set-out.");
        }

        return new NpcContext
        {
            GameTime = desk.GameTime,
            Era = desk.Era,
            Location = desk.ShopName,
            ActiveTrains = defectInfo,
            PendingOrders = queueInfo,
            CurrentIssues = currentIssues.Length > 0 ? currentIssues.ToString() : null
        };
    }

    private static NpcSessionAssignment BuildAssignment(NpcPersona officer, MechanicalDeskContext desk)
    {
        // The assignment is keyed by shop name, so two desks sharing a ShopName get the same
        // "MECH-" identifier.
        return NpcSessionAssignment.Create(
            officer.OrganizationId,
            Guid.Empty,
            "MECH-" + desk.ShopName,
            "Mechanical Officer - " + desk.ShopName,
            NpcRole.MechanicalOfficer,
            TrafficLevel.Normal,
            officer.Id,
            desk.ShopName,
            0);
    }

    /// <summary>
    /// Carries only the shop name, its capacity and two counts; per-item detail travels in the
    /// NpcContext fields instead.
    /// </summary>
    private static string BuildDeskStatePrompt(MechanicalDeskContext desk)
    {
        var sb = new StringBuilder();
        sb.AppendLine("## Mechanical Desk");
        sb.AppendLine($"Shop: {desk.ShopName} (capacity {desk.ShopCapacity})");
        sb.AppendLine($"Reported defects awaiting disposition: {desk.ReportedDefects.Count}");
        sb.AppendLine($"In shop queue: {desk.ShopQueue.Count}");
        return sb.ToString();
    }

    /// <summary>
    /// Blank input yields an empty list. A JSON array yields one string per element: string
    /// elements give their value, other elements give JsonElement.ToString, and empty results such
    /// as JSON nulls are dropped. For example, ["Set out X", 5, null] becomes "Set out X" and "5".
    /// Any non-array JSON, or text that is not valid JSON, is kept whole as a single entry.
    /// </summary>
    private static List<string> ParseActionsJson(string? actionsJson)
    {
        if (string.IsNullOrWhiteSpace(actionsJson))
            return new List<string>();

        try
        {
            var element = JsonSerializer.Deserialize<JsonElement>(actionsJson);
            if (element.ValueKind == JsonValueKind.Array)
            {
                return element.EnumerateArray()
                    .Select(e => e.ValueKind == JsonValueKind.String ? (e.GetString() ?? "") : e.ToString())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
            }
            return new List<string> { actionsJson };
        }
        catch (JsonException)
        {
            return new List<string> { actionsJson };
        }
    }

    /// <summary>
    /// Each raw action is classified by the first keyword group that matches its lowercased text,
    /// so the order of the cases decides ties. For example, "Release car after shop inspection"
    /// becomes ReleaseToService because "release" is tested before "shop" and "inspect". Priority
    /// follows list position starting at 1.
    /// </summary>
    private static List<MechanicalAction> ParseActions(List<string> rawActions)
    {
        var actions = new List<MechanicalAction>();
        int priority = 1;

        foreach (var raw in rawActions)
        {
            var lower = raw.ToLowerInvariant();
            string type = lower switch
            {
                _ when lower.Contains("bad order") || lower.Contains("bad-order") ||
                       lower.Contains("set out") || lower.Contains("set-out") => "BadOrder",
                _ when lower.Contains("release") => "ReleaseToService",
                _ when lower.Contains("queue") || lower.Contains("prioritize") ||
                       lower.Contains("shop") => "PrioritizeShop",
                _ when lower.Contains("restrict") => "RunWithRestriction",
                _ when lower.Contains("inspect") => "ScheduleInspection",
                _ => "General"
            };
            actions.Add(new BdAction { ActionType = type, Priority = priority++, Description = raw });
        }

        return actions;
    }
}
