/*
 * Drives car-inspector, mechanic and railroad-police NPCs by turning game-state context objects
 * into text prompts, sending each prompt through the injected agent service, and reading the JSON
 * embedded in the reply into typed result objects. Each action follows one path: a Build*Context
 * helper condenses the role context into an NpcContext, a prompt spells out the expected JSON
 * shape, a new NpcSessionConversation is created for that call alone, SendMessageAsync runs, and a
 * matching Parse* method reads the reply. The class keeps no state between calls apart from its
 * injected dependencies, so calls can come in any order. Actions that parse a reply turn agent
 * failures and exceptions into Error results. An unreadable reply becomes an error for inspections
 * but a fixed default result for the mechanic and police actions. A separate synchronous method
 * lists the tools offered for a role and era.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using DomainNpcRole = NorraTia.Domain.Enums.NpcRole;

namespace NorraTia.Infrastructure.Services.Npc;

/// <summary>
/// Coordinates support NPC emergent gameplay actions (AN.2-SVC-SUPPORT).
/// Handles inspector, mechanic, and police NPC workflows.
/// </summary>
public class SupportNpcService : ISupportNpcService
{
    /// <summary>
    /// The one dependency every action calls: each action ends in its SendMessageAsync, whose
    /// result carries the Success flag, ErrorMessage and the raw Response text that the parsers
    /// read.
    /// </summary>
    private readonly INpcAgentService _agentService;
    private readonly NpcPromptBuilder _promptBuilder;
    /// <summary>
    /// Written to only in the catch blocks of the wrapped actions, so agent failures reported
    /// through Success being false are not logged here.
    /// </summary>
    private readonly ILogger<SupportNpcService> _logger;

    /// <summary>
    /// Dependencies are stored as given; nothing is checked or created here, and the class holds no
    /// other fields.
    /// </summary>
    public SupportNpcService(
        INpcAgentService agentService,
        NpcPromptBuilder promptBuilder,
        ILogger<SupportNpcService> logger)
    {
        _agentService = agentService;
        _promptBuilder = promptBuilder;
        _logger = logger;
    }

    // ═══════════════════════════════════════════════════
    // INSPECTOR NPC
    // ═══════════════════════════════════════════════════

    public async Task<NpcCarInspectionResult> InspectTrainAsync(
        NpcPersona inspector,
        InspectionContext context,
        CancellationToken cancellationToken = default)
    {
        // The try spans context building, the agent call and parsing, so any exception there,
        // including an OperationCanceledException from the token, is logged and returned as an
        // Error result rather than thrown.
        try
        {
            // Context and prompt both come from the same InspectionContext: the context gives
            // yard, weather and a car summary, while the prompt lists the cars themselves.
            var npcContext = BuildInspectorContext(inspector, context);
            var promptMessage = BuildTrainInspectionPrompt(context);
            // Each call creates a fresh conversation with an empty course session and no schedule,
            // role or era. Inspector exchanges therefore carry no history between calls.
            var sessionConv = NpcSessionConversation.Create(
                inspector.OrganizationId,
                opsSessionId: Guid.Empty,
                npcPersonaId: inspector.Id,
                playerId: null,
                gameTime: context.GameTime,
                context: null);
            // The persona, the single-use conversation, the prompt text and the condensed context
            // all go to the agent in one call; nothing after it reads the conversation object.
            var response = await _agentService.SendMessageAsync(
                inspector, sessionConv, promptMessage, npcContext, cancellationToken);

            // Agent failures become an Error result instead of an exception. The catch below
            // covers exceptions from building the prompt, from the agent call, and from parsing.
            if (!response.Success)
            {
                // ErrorMessage may be null on failure, so a fixed text keeps the Error result
                // readable.
                return NpcCarInspectionResult.Error(response.ErrorMessage ?? "Inspection failed");
            }

            // The context is passed along so the result's car count and departure clearance come
            // from game state, not from anything the agent claims.
            return ParseTrainInspection(response.Response, context);
        }
        catch (Exception ex)
        {
            // The train symbol is a structured log property, so failures can be filtered by train.
            _logger.LogError(ex, "Failed to inspect train {Train}", context.TrainSymbol);
            return NpcCarInspectionResult.Error($"Inspection failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Inspects one car instead of the whole train but still builds the full train context, so the
    /// agent sees the train's car count and hazmat summary alongside the single car named in the
    /// prompt.
    /// </summary>
    public async Task<NpcCarDefectReport> InspectCarAsync(
        NpcPersona inspector,
        NpcCarInspectionRequest car,
        InspectionContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var npcContext = BuildInspectorContext(inspector, context);
            // The reported-issue clause is present only when ReportedIssue is non-null, so a car
            // with no report gives "Inspect car X (Boxcar). Focus: brakes. Report any defects...".
            // The JSON requested is one flat object, not a defects array, and that flat shape is
            // what ParseCarDefect reads.
            var promptMessage = $"Inspect car {car.ReportingMark} ({car.CarType}). " +
                $"Focus: {car.Focus}. " +
                (car.ReportedIssue != null ? $"Reported issue: {car.ReportedIssue}. " : "") +
                "Report any defects found in JSON: {\"defectType\": \"...\", \"description\": \"...\", " +
                "\"severity\": \"minor|moderate|critical|emergency\", \"requiresSetOut\": true/false, " +
                "\"repairEstimate\": \"...\"}";
            // As with the train inspection, the conversation is new for this call, so earlier
            // findings on the same car are not in the agent's history.
            var sessionConv = NpcSessionConversation.Create(
                inspector.OrganizationId,
                opsSessionId: Guid.Empty,
                npcPersonaId: inspector.Id,
                playerId: null,
                gameTime: context.GameTime,
                context: null);
            var response = await _agentService.SendMessageAsync(
                inspector, sessionConv, promptMessage, npcContext, cancellationToken);

            if (!response.Success)
            {
                return NpcCarDefectReport.Error(response.ErrorMessage ?? "Car inspection failed");
            }

            // The request is passed so the returned report keeps the requested reporting mark,
            // whatever car the reply names.
            return ParseCarDefect(response.Response, car);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to inspect car {Car}", car.ReportingMark);
            return NpcCarDefectReport.Error($"Car inspection failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike the other actions, this one has no try/catch and returns the raw agent result, so
    /// exceptions reach the caller.
    /// </summary>
    public async Task<NpcResponseResult> SetBlueFlagAsync(
        NpcPersona inspector,
        string trackId,
        bool apply,
        InspectionContext context,
        CancellationToken cancellationToken = default)
    {
        var npcContext = BuildInspectorContext(inspector, context);
        // Only the wording changes with apply: true gives "[Blue flag apply] Track: 7. Confirm
        // apply of blue flag protection...", and false gives the same text with "remove".
        var action = apply ? "apply" : "remove";
        var promptMessage = $"[Blue flag {action}] Track: {trackId}. " +
            $"Confirm {action} of blue flag protection and announce to all personnel.";
        var sessionConv = NpcSessionConversation.Create(
            inspector.OrganizationId,
            opsSessionId: Guid.Empty,
            npcPersonaId: inspector.Id,
            playerId: null,
            gameTime: context.GameTime,
            context: null);
        // The agent's reply is returned unparsed, and nothing here records the flag against the
        // track, so any effect of the action rests with the caller reading the result.
        return await _agentService.SendMessageAsync(inspector, sessionConv, promptMessage, npcContext, cancellationToken);
    }

    // ═══════════════════════════════════════════════════
    // MECHANIC NPC
    // ═══════════════════════════════════════════════════

    public async Task<DiagnosticResult> DiagnoseLocomotiveAsync(
        NpcPersona mechanic,
        LocomotiveDiagnosticRequest request,
        MechanicContext context,
        CancellationToken cancellationToken = default)
    {
        // Same wrapping as the inspector actions: exceptions and agent failures come back as
        // DiagnosticResult.Error, while an unreadable reply gets the default diagnosis from
        // ParseDiagnostic.
        try
        {
            // The mechanic context already lists every locomotive; the prompt repeats the one
            // being diagnosed in more detail.
            var npcContext = BuildMechanicContext(mechanic, context);
            // The locomotive may be absent from the context. In that case the prompt carries only
            // the ID and symptom, with no model or readings.
            var loco = context.Locomotives.FirstOrDefault(l => l.LocomotiveId == request.LocomotiveId);
            var promptMessage = new StringBuilder();
            promptMessage.AppendLine($"Diagnose locomotive {request.LocomotiveId}.");
            promptMessage.AppendLine($"Reported symptom: {request.ReportedSymptom}");
            // The affected-system line is added only when a value was given, while ReportedSymptom
            // is always written, even when empty.
            if (request.SystemAffected != null)
                promptMessage.AppendLine($"System affected: {request.SystemAffected}");
            if (loco != null)
            {
                // Readings come straight from the context entry, for example "Oil pressure: 55
                // PSI, Coolant: 180°F", and interpolation formats the numbers with the current
                // culture.
                promptMessage.AppendLine($"Model: {loco.Model} ({loco.PowerType})");
                promptMessage.AppendLine($"Hours since service: {loco.HoursSinceLastService}");
                promptMessage.AppendLine($"Oil pressure: {loco.OilPressurePsi} PSI, Coolant: {loco.CoolantTempF}°F");
                if (loco.KnownIssues.Any())
                    promptMessage.AppendLine($"Known issues: {string.Join(", ", loco.KnownIssues)}");
            }
            // The blank line separates the locomotive data from the response instructions.
            promptMessage.AppendLine();
            promptMessage.AppendLine("Respond in JSON:");
            // These key names must match the ones ParseDiagnostic looks up. If a key is renamed
            // only here, replies that use the new name leave that field at its parser default.
            promptMessage.AppendLine("{\"diagnosis\": \"...\", \"rootCause\": \"...\", \"recommendedRepair\": \"...\", " +
                "\"estimatedRepairTimeMinutes\": N, \"locomotiveServiceable\": true/false}");

            var sessionConv = NpcSessionConversation.Create(
                mechanic.OrganizationId,
                opsSessionId: Guid.Empty,
                npcPersonaId: mechanic.Id,
                playerId: null,
                gameTime: context.GameTime,
                context: null);
            var response = await _agentService.SendMessageAsync(
                mechanic, sessionConv, promptMessage.ToString(), npcContext, cancellationToken);

            if (!response.Success)
            {
                return DiagnosticResult.Error(response.ErrorMessage ?? "Diagnostic failed");
            }

            // The request goes to the parser only so its fallback can quote the reported symptom.
            return ParseDiagnostic(response.Response, request);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to diagnose {Loco}", request.LocomotiveId);
            return DiagnosticResult.Error($"Diagnostic failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Repair follows the diagnose pattern, but its fallback for an unreadable reply reports the
    /// repair as done.
    /// </summary>
    public async Task<RepairResult> PerformRepairAsync(
        NpcPersona mechanic,
        RepairRequest request,
        MechanicContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var npcContext = BuildMechanicContext(mechanic, context);
            // Only the first 10 parts are named, the same cap as in BuildMechanicContext. With no
            // parts the clause reads "Available parts: . ", and a null DiagnosisReference drops
            // the diagnosis clause entirely.
            var promptMessage = $"Perform repair on locomotive {request.LocomotiveId}. " +
                $"Repair type: {request.RepairType}. " +
                (request.DiagnosisReference != null ? $"Diagnosis: {request.DiagnosisReference}. " : "") +
                $"Available parts: {string.Join(", ", context.AvailableParts.Take(10))}. " +
                "Respond in JSON: {\"repairComplete\": true/false, \"timeSpentMinutes\": N, " +
                "\"narrative\": \"...\", \"returnedToService\": true/false}";
            var sessionConv = NpcSessionConversation.Create(
                mechanic.OrganizationId,
                opsSessionId: Guid.Empty,
                npcPersonaId: mechanic.Id,
                playerId: null,
                gameTime: context.GameTime,
                context: null);
            var response = await _agentService.SendMessageAsync(
                mechanic, sessionConv, promptMessage, npcContext, cancellationToken);

            if (!response.Success)
            {
                return RepairResult.Error(response.ErrorMessage ?? "Repair failed");
            }

            // Only the request is passed on, because the parser needs its repair type and
            // locomotive ID for the fallback narrative.
            return ParseRepair(response.Response, request);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to repair {Loco}", request.LocomotiveId);
            return RepairResult.Error($"Repair failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Checks the whole fleet in the context at once, rather than one locomotive.
    /// </summary>
    public async Task<MaintenanceCheckResult> PerformMaintenanceCheckAsync(
        NpcPersona mechanic,
        MechanicContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var npcContext = BuildMechanicContext(mechanic, context);
            var promptMessage = new StringBuilder();
            // Every locomotive in the context is listed, with no cap unlike the parts list. Prompt
            // size grows with fleet size.
            promptMessage.AppendLine($"Perform maintenance check on {context.Locomotives.Count} locomotive(s).");
            // Each line carries the same fields as the mechanic context summary, for example "-
            // 101 (Model X): 300h since service, Oil: 60 PSI, Coolant: 175°F, Issues: leak".
            foreach (var loco in context.Locomotives)
            {
                promptMessage.AppendLine($"- {loco.LocomotiveId} ({loco.Model}): {loco.HoursSinceLastService}h since service, " +
                    $"Oil: {loco.OilPressurePsi} PSI, Coolant: {loco.CoolantTempF}°F" +
                    (loco.KnownIssues.Any() ? $", Issues: {string.Join(", ", loco.KnownIssues)}" : ""));
            }
            promptMessage.AppendLine();
            promptMessage.AppendLine("Respond in JSON:");
            // The items and narrative keys here are the ones ParseMaintenanceCheck reads. Priority
            // is requested as low, medium or high but is stored as whatever text is returned.
            promptMessage.AppendLine("{\"items\": [{\"locomotiveId\": \"...\", \"issue\": \"...\", " +
                "\"priority\": \"low|medium|high\", \"recommendedAction\": \"...\"}], \"narrative\": \"...\"}");

            var sessionConv = NpcSessionConversation.Create(
                mechanic.OrganizationId,
                opsSessionId: Guid.Empty,
                npcPersonaId: mechanic.Id,
                playerId: null,
                gameTime: context.GameTime,
                context: null);
            var response = await _agentService.SendMessageAsync(
                mechanic, sessionConv, promptMessage.ToString(), npcContext, cancellationToken);

            if (!response.Success)
            {
                return MaintenanceCheckResult.Error(response.ErrorMessage ?? "Maintenance check failed");
            }

            // The context supplies the locomotive count, so LocomotivesChecked reflects the fleet
            // sent, not the number of items the agent lists.
            return ParseMaintenanceCheck(response.Response, context);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to perform maintenance check");
            return MaintenanceCheckResult.Error($"Maintenance check failed: {ex.Message}");
        }
    }

    // ═══════════════════════════════════════════════════
    // POLICE NPC
    // ═══════════════════════════════════════════════════

    public async Task<SecurityResponseResult> RespondToIncidentAsync(
        NpcPersona officer,
        SecurityIncident incident,
        PoliceContext context,
        CancellationToken cancellationToken = default)
    {
        // As with the other wrapped actions, an exception becomes SecurityResponseResult.Error,
        // and each incident is sent as one single-shot prompt.
        try
        {
            var npcContext = BuildPoliceContext(officer, context);
            // SeverityLevel is shown against a scale of 5, for example "Severity: 4/5". Nothing
            // here clamps it, and the fallback in ParseSecurityResponse compares the same number
            // against 3 and 4.
            var promptMessage = $"Security incident: {incident.Type} at {incident.Location}. " +
                $"Description: {incident.Description}. Severity: {incident.SeverityLevel}/5. " +
                "Respond in JSON: {\"responseAction\": \"...\", \"areaSecured\": true/false, " +
                "\"externalAuthoritiesNotified\": true/false, \"actionsTaken\": [\"...\"], " +
                "\"narrative\": \"...\"}";
            var sessionConv = NpcSessionConversation.Create(
                officer.OrganizationId,
                opsSessionId: Guid.Empty,
                npcPersonaId: officer.Id,
                playerId: null,
                gameTime: context.GameTime,
                context: null);
            var response = await _agentService.SendMessageAsync(
                officer, sessionConv, promptMessage, npcContext, cancellationToken);

            if (!response.Success)
            {
                return SecurityResponseResult.Error(response.ErrorMessage ?? "Response failed");
            }

            // The incident is passed so the fallback can name its type and location and set its
            // flags from the severity.
            return ParseSecurityResponse(response.Response, incident);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to respond to incident at {Location}", incident.Location);
            return SecurityResponseResult.Error($"Incident response failed: {ex.Message}");
        }
    }

    /// <summary>
    /// A patrol covers context.PatrolArea and takes no incident input, so the prompt is built from
    /// the police context alone.
    /// </summary>
    public async Task<PatrolReport> PerformPatrolAsync(
        NpcPersona officer,
        PoliceContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var npcContext = BuildPoliceContext(officer, context);
            // Active alerts appear here and again in the context's CurrentIssues. With no alerts
            // the clause is dropped, giving "Perform patrol of North Yard. Report findings in
            // JSON: ...".
            var promptMessage = $"Perform patrol of {context.PatrolArea}. " +
                (context.ActiveAlerts.Any() ? $"Active alerts: {string.Join(", ", context.ActiveAlerts)}. " : "") +
                "Report findings in JSON: {\"locationsChecked\": N, \"findings\": [{\"location\": \"...\", " +
                "\"finding\": \"...\", \"actionTaken\": \"...\", \"requiresFollowUp\": true/false}], " +
                "\"narrative\": \"...\"}";
            var sessionConv = NpcSessionConversation.Create(
                officer.OrganizationId,
                opsSessionId: Guid.Empty,
                npcPersonaId: officer.Id,
                playerId: null,
                gameTime: context.GameTime,
                context: null);
            var response = await _agentService.SendMessageAsync(
                officer, sessionConv, promptMessage, npcContext, cancellationToken);

            if (!response.Success)
            {
                return PatrolReport.Error(response.ErrorMessage ?? "Patrol failed");
            }

            // The parser uses only the patrol area from the context, to label the report and its
            // fallback narrative.
            return ParsePatrolReport(response.Response, context);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to perform patrol of {Area}", context.PatrolArea);
            return PatrolReport.Error($"Patrol failed: {ex.Message}");
        }
    }

    // ═══════════════════════════════════════════════════
    // GENERAL
    // ═══════════════════════════════════════════════════

    public async Task<NpcResponseResult> HandlePlayerMessageAsync(
        NpcPersona supportNpc,
        string playerMessage,
        string situationContext,
        CancellationToken cancellationToken = default)
    {
        // Build minimal context for chat
        var npcContext = new NpcContext
        {
            GameTime = DateTime.UtcNow,
            Era = supportNpc.Era,
            Location = situationContext,
            RoleSpecificContext = situationContext,
        };

        // Player message gets encoded as user input
        var promptMessage = $"[Player message to {supportNpc.Name}]: {playerMessage}";
        // Chat sessions are also created fresh for each message, so earlier player messages are
        // not carried forward here.
        var sessionConv = NpcSessionConversation.Create(
            supportNpc.OrganizationId,
            opsSessionId: Guid.Empty,
            npcPersonaId: supportNpc.Id,
            playerId: null,
            gameTime: DateTime.UtcNow,
            context: null);
        // There is no try/catch, so agent exceptions reach the caller. Both the NpcContext and the
        // conversation take DateTime.UtcNow as game time, and situationContext fills both Location
        // and RoleSpecificContext. The other actions instead read time and place from their
        // context objects.
        return await _agentService.SendMessageAsync(supportNpc, sessionConv, promptMessage, npcContext, cancellationToken);
    }

    /// <summary>
    /// Roles other than the three handled here get an empty list.
    /// </summary>
    public IReadOnlyList<SupportTool> GetAvailableTools(DomainNpcRole role, RailroadEra era)
    {
        // A new list is built on each call, so every caller gets its own collection.
        var tools = new List<SupportTool>();

        // Role alone picks the base set, and era only adds to it; when no case matches, the list
        // stays empty.
        switch (role)
        {
            // Inspectors get six tools, or eight in the Modern era.
            case DomainNpcRole.CarInspector:
                tools.AddRange(new[]
                {
                    new SupportTool { Name = "InspectTrain", Description = "Walk and inspect entire train", ForRole = role },
                    new SupportTool { Name = "InspectCar", Description = "Detailed inspection of a specific car", ForRole = role },
                    new SupportTool { Name = "BlueFlag", Description = "Apply/remove blue flag protection", ForRole = role },
                    new SupportTool { Name = "DefectCard", Description = "Tag car with defect card", ForRole = role },
                    new SupportTool { Name = "BadOrderTag", Description = "Bad order a car (remove from service)", ForRole = role },
                    new SupportTool { Name = "BrakeStick", Description = "Check brake rigging and shoes", ForRole = role },
                });
                // Detector tools are added only in the Modern era. Any other era gets just the
                // base inspector set.
                if (era == RailroadEra.Modern)
                {
                    tools.Add(new SupportTool { Name = "HotBoxDetector", Description = "Review hot box detector data", ForRole = role });
                    tools.Add(new SupportTool { Name = "WheelImpactDetector", Description = "Review wheel impact load data", ForRole = role });
                }
                break;

            // Mechanics always get seven tools: five base tools plus one era pair, since the
            // if/else below adds exactly two in every era.
            case DomainNpcRole.Mechanic:
                tools.AddRange(new[]
                {
                    new SupportTool { Name = "DiagnoseLoco", Description = "Diagnose locomotive mechanical issue", ForRole = role },
                    new SupportTool { Name = "RepairLoco", Description = "Perform locomotive repair", ForRole = role },
                    new SupportTool { Name = "MaintenanceCheck", Description = "Scheduled maintenance inspection", ForRole = role },
                    new SupportTool { Name = "OilSample", Description = "Take and analyze oil sample", ForRole = role },
                    new SupportTool { Name = "LoadTest", Description = "Perform locomotive load test", ForRole = role },
                });
                // Steam tools are added only in the Classic era. Every other era, not just Modern,
                // gets the diesel and computer tools.
                if (era == RailroadEra.Classic)
                {
                    tools.Add(new SupportTool { Name = "BoilerInspection", Description = "Inspect boiler and flues", ForRole = role });
                    tools.Add(new SupportTool { Name = "ValveAdjust", Description = "Adjust steam valve gear", ForRole = role });
                }
                else
                {
                    tools.Add(new SupportTool { Name = "FaultCodes", Description = "Read engine computer fault codes", ForRole = role });
                    tools.Add(new SupportTool { Name = "TractionMotorTest", Description = "Test traction motors", ForRole = role });
                }
                break;

            // Police get five tools, or seven in the Modern era.
            case DomainNpcRole.RailroadPolice:
                tools.AddRange(new[]
                {
                    new SupportTool { Name = "Patrol", Description = "Patrol assigned area", ForRole = role },
                    new SupportTool { Name = "IncidentReport", Description = "File incident report", ForRole = role },
                    new SupportTool { Name = "Trespass", Description = "Handle trespasser on railroad property", ForRole = role },
                    new SupportTool { Name = "SecureArea", Description = "Secure area around incident", ForRole = role },
                    new SupportTool { Name = "NotifyAuthorities", Description = "Contact local law enforcement", ForRole = role },
                });
                // Same Modern-only rule as the inspector's detector tools: Classic and any other
                // era get just the base five.
                if (era == RailroadEra.Modern)
                {
                    tools.Add(new SupportTool { Name = "SecurityCamera", Description = "Review security camera footage", ForRole = role });
                    tools.Add(new SupportTool { Name = "GPSTracking", Description = "Track equipment via GPS", ForRole = role });
                }
                break;
        }

        // AsReadOnly wraps the list rather than copying it, and the IReadOnlyList return type
        // gives callers no way to add tools.
        return tools.AsReadOnly();
    }

    // ═══════════════════════════════════════════════════
    // FORMATTING AND PARSING
    // ═══════════════════════════════════════════════════

    private static NpcContext BuildInspectorContext(NpcPersona inspector, InspectionContext context)
    {
        // Average throws on an empty sequence, so the summary is built only when there are cars.
        // It is null for an empty train.
        var issueSummary = context.Cars.Any()
            ? $"{context.Cars.Count} cars, {context.Cars.Count(c => c.IsHazmat)} hazmat, " +
              $"avg age {context.Cars.Average(c => c.AgeDays):F0} days"
            : null;

        // ActiveTrains concatenates both flag texts. A pre-departure train reads "Q1: 40 cars
        // (Pre-departure inspection)" and an inbound one "(Inbound inspection)"; neither flag
        // gives "( inspection)" and both give "(Pre-departureInbound inspection)". For car ages of
        // 10, 20 and 31 days, the issue summary reads "avg age 20 days", since F0 rounds to whole
        // days.
        return new NpcContext
        {
            GameTime = context.GameTime,
            Era = context.Era,
            Location = context.YardName,
            ActiveTrains = $"{context.TrainSymbol}: {context.Cars.Count} cars " +
                $"({(context.IsPreDeparture ? "Pre-departure" : "")}" +
                $"{(context.IsInbound ? "Inbound" : "")} inspection)",
            Weather = context.Weather,
            CurrentIssues = issueSummary,
        };
    }

    private static NpcContext BuildMechanicContext(NpcPersona mechanic, MechanicContext context)
    {
        // Each locomotive becomes one indented line, joined by newlines, with issues bracketed
        // only when present. An empty fleet leaves the summary null. The locomotive list travels
        // in the ActiveTrains field of NpcContext.
        var locoSummary = context.Locomotives.Any()
            ? string.Join("\n", context.Locomotives.Select(l =>
                $"  {l.LocomotiveId} ({l.Model}): {l.HoursSinceLastService}h, " +
                $"Oil: {l.OilPressurePsi} PSI, Coolant: {l.CoolantTempF}°F" +
                (l.KnownIssues.Any() ? $" [Issues: {string.Join(", ", l.KnownIssues)}]" : "")))
            : null;

        // CurrentIssues names at most 10 parts, matching the cap in the repair prompt, and is null
        // when no parts are available.
        return new NpcContext
        {
            GameTime = context.GameTime,
            Era = context.Era,
            Location = context.ShopName,
            ActiveTrains = locoSummary,
            CurrentIssues = context.AvailableParts.Any()
                ? $"Parts available: {string.Join(", ", context.AvailableParts.Take(10))}"
                : null,
        };
    }

    private static NpcContext BuildPoliceContext(NpcPersona officer, PoliceContext context)
    {
        // The police context sets no ActiveTrains or Weather. Alerts and recent incidents are each
        // null when their list is empty, so the agent sees absent fields rather than empty text.
        return new NpcContext
        {
            GameTime = context.GameTime,
            Era = context.Era,
            Location = context.PatrolArea,
            CurrentIssues = context.ActiveAlerts.Any()
                ? $"Active alerts: {string.Join(", ", context.ActiveAlerts)}"
                : null,
            RecentEvents = context.RecentIncidents.Any()
                ? $"Recent incidents: {string.Join(", ", context.RecentIncidents)}"
                : null,
        };
    }

    /// <summary>
    /// Reads the defects array from the reply. Counts come from that array and from context.Cars,
    /// never from numbers the agent states.
    /// </summary>
    private static NpcCarInspectionResult ParseTrainInspection(string response, InspectionContext context)
    {
        var defects = new List<NpcCarDefectReport>();
        // criticalCount feeds both CriticalDefects and the clearance check. For 3 defects of which
        // one is critical, the summary reads "Inspection complete. 3 defect(s) found (1
        // critical)." and a pre-departure train is not cleared. Inbound and general inspections
        // are never cleared, even with no defects.
        var criticalCount = 0;

        try
        {
            // The agent reply may wrap the JSON in prose, so only the span from the first '{' to
            // the last '}' is parsed. A reply with no braces, or with '}' before '{', is
            // reported as an error.
            var jsonStart = response.IndexOf('{');
            var jsonEnd = response.LastIndexOf('}');
            if (jsonStart >= 0 && jsonEnd > jsonStart)
            {
                // Adding 1 to jsonEnd makes the range include the closing brace, so for 'OK
                // {"defects":[]} done' the slice is '{"defects":[]}'.
                var json = response[jsonStart..(jsonEnd + 1)];
                // Because the slice starts with '{', a successful parse always yields an object,
                // so the TryGetProperty calls below can run on it. Only malformed JSON raises the
                // JsonException caught at the end. A non-string value where a string is read makes
                // GetString throw InvalidOperationException, which reaches the catch in the public
                // action instead.
                var doc = JsonSerializer.Deserialize<JsonElement>(json);

                // A missing or non-array defects property leaves the list empty, so a reply of
                // "{}" counts as zero defects and can clear a pre-departure train.
                if (doc.TryGetProperty("defects", out var defectList) && defectList.ValueKind == JsonValueKind.Array)
                {
                    foreach (var d in defectList.EnumerateArray())
                    {
                        // Any severity text that is missing, null or unrecognised falls back to
                        // Minor. A malformed or misspelled severity therefore never holds a train.
                        var severity = d.TryGetProperty("severity", out var s)
                            ? (s.GetString()?.ToLowerInvariant() ?? "") switch
                            {
                                "critical" => NpcDefectSeverity.Critical,
                                "emergency" => NpcDefectSeverity.Emergency,
                                "moderate" => NpcDefectSeverity.Moderate,
                                _ => NpcDefectSeverity.Minor
                            }
                            : NpcDefectSeverity.Minor;

                        // This relies on the enum order putting Emergency at or above Critical.
                        // Both count toward CriticalDefects, and so both block departure
                        // clearance.
                        if (severity >= NpcDefectSeverity.Critical) criticalCount++;

                        // The car mark is taken from the reply as written and is not matched
                        // against context.Cars, so it may be empty or name a car outside the
                        // train. RequiresSetOut is true only for a JSON true literal, not for the
                        // string "true".
                        defects.Add(new NpcCarDefectReport
                        {
                            ReportingMark = d.TryGetProperty("car", out var rm) ? rm.GetString() ?? "" : "",
                            DefectType = d.TryGetProperty("defectType", out var dt) ? dt.GetString() ?? "" : "",
                            Description = d.TryGetProperty("description", out var desc) ? desc.GetString() ?? "" : "",
                            Severity = severity,
                            RequiresSetOut = d.TryGetProperty("requiresSetOut", out var so) && so.ValueKind == JsonValueKind.True
                        });
                    }
                }
            }
            else
                return NpcCarInspectionResult.Error("Inspection reply contained no JSON object");
        }
        catch (JsonException) { return NpcCarInspectionResult.Error("Inspection reply could not be parsed"); }

        // A reply that could not be parsed is returned as an error above, so this result always
        // reflects a parsed answer.
        return new NpcCarInspectionResult
        {
            Success = true,
            CarsInspected = context.Cars.Count,
            DefectsFound = defects.Count,
            CriticalDefects = criticalCount,
            Defects = defects,
            TrainClearedForDeparture = criticalCount == 0 && context.IsPreDeparture,
            NarrativeSummary = defects.Any()
                ? $"Inspection complete. {defects.Count} defect(s) found ({criticalCount} critical)."
                : $"Inspection complete. All {context.Cars.Count} cars passed inspection."
        };
    }

    /// <summary>
    /// Uses the same extraction and severity mapping as the train parser, but reads one flat object
    /// and fills in the reporting mark from the request.
    /// </summary>
    private static NpcCarDefectReport ParseCarDefect(string response, NpcCarInspectionRequest car)
    {
        try
        {
            // The same first-'{' to last-'}' extraction is used as for the train. Anything
            // unparseable, or a reply without braces, is reported as an error.
            var jsonStart = response.IndexOf('{');
            var jsonEnd = response.LastIndexOf('}');
            if (jsonStart >= 0 && jsonEnd > jsonStart)
            {
                var json = response[jsonStart..(jsonEnd + 1)];
                var doc = JsonSerializer.Deserialize<JsonElement>(json);

                var severity = doc.TryGetProperty("severity", out var s)
                    ? (s.GetString()?.ToLowerInvariant() ?? "") switch
                    {
                        "critical" => NpcDefectSeverity.Critical,
                        "emergency" => NpcDefectSeverity.Emergency,
                        "moderate" => NpcDefectSeverity.Moderate,
                        _ => NpcDefectSeverity.Minor
                    }
                    : NpcDefectSeverity.Minor;

                // RepairEstimate stays null when absent, while DefectType and Description become
                // empty strings.
                return new NpcCarDefectReport
                {
                    Success = true,
                    ReportingMark = car.ReportingMark,
                    DefectType = doc.TryGetProperty("defectType", out var dt) ? dt.GetString() ?? "" : "",
                    Description = doc.TryGetProperty("description", out var desc) ? desc.GetString() ?? "" : "",
                    Severity = severity,
                    RequiresSetOut = doc.TryGetProperty("requiresSetOut", out var so) && so.ValueKind == JsonValueKind.True,
                    RepairEstimate = doc.TryGetProperty("repairEstimate", out var re) ? re.GetString() : null
                };
            }
        }
        catch (JsonException) { return NpcCarDefectReport.Error("Inspection reply could not be parsed"); }

        // Reached only when the reply has no usable brace pair, since every parsed path returns
        // inside the try.
        return NpcCarDefectReport.Error("Inspection reply contained no JSON object");
    }

    /// <summary>
    /// Unlike the inspection parsers, this one never returns an error for an unreadable reply; it
    /// falls back to a successful default.
    /// </summary>
    private static DiagnosticResult ParseDiagnostic(string response, LocomotiveDiagnosticRequest request)
    {
        try
        {
            var jsonStart = response.IndexOf('{');
            var jsonEnd = response.LastIndexOf('}');
            if (jsonStart >= 0 && jsonEnd > jsonStart)
            {
                var json = response[jsonStart..(jsonEnd + 1)];
                var doc = JsonSerializer.Deserialize<JsonElement>(json);

                // EstimatedRepairTimeMinutes keeps the reply's number only when it fits an Int32.
                // A value of 45 stays 45, while 45.5 or a missing key gives 60. A quoted "45"
                // makes TryGetInt32 throw InvalidOperationException, which DiagnoseLocomotiveAsync
                // turns into an Error. RootCause and RecommendedRepair stay null when absent.
                return new DiagnosticResult
                {
                    Success = true,
                    Diagnosis = doc.TryGetProperty("diagnosis", out var d) ? d.GetString() ?? "" : "",
                    RootCause = doc.TryGetProperty("rootCause", out var rc) ? rc.GetString() : null,
                    RecommendedRepair = doc.TryGetProperty("recommendedRepair", out var rr) ? rr.GetString() : null,
                    EstimatedRepairTimeMinutes = doc.TryGetProperty("estimatedRepairTimeMinutes", out var et) && et.TryGetInt32(out var etm) ? etm : 60,
                    LocomotiveServiceable = doc.TryGetProperty("locomotiveServiceable", out var lo) && lo.ValueKind == JsonValueKind.True
                };
            }
        }
        catch (JsonException) { /* parse failure — falls through to default diagnostic */ }

        // The fallback diagnosis is pessimistic: the locomotive is not serviceable and 60 minutes
        // are estimated. The repair fallback below is optimistic instead.
        return new DiagnosticResult
        {
            Success = true,
            Diagnosis = $"Symptom reported: {request.ReportedSymptom}. Further investigation needed.",
            EstimatedRepairTimeMinutes = 60,
            LocomotiveServiceable = false
        };
    }

    /// <summary>
    /// Mirrors ParseDiagnostic: it returns the parsed fields when a JSON object is found, and
    /// otherwise the completed-repair fallback below.
    /// </summary>
    private static RepairResult ParseRepair(string response, RepairRequest request)
    {
        try
        {
            var jsonStart = response.IndexOf('{');
            var jsonEnd = response.LastIndexOf('}');
            if (jsonStart >= 0 && jsonEnd > jsonStart)
            {
                var json = response[jsonStart..(jsonEnd + 1)];
                var doc = JsonSerializer.Deserialize<JsonElement>(json);

                // A missing or non-integer timeSpentMinutes gives 30, the same figure as the
                // fallback. Both booleans read as false when absent, so a parsed but empty "{}"
                // reply means an unfinished repair, the opposite of the fallback.
                return new RepairResult
                {
                    Success = true,
                    RepairComplete = doc.TryGetProperty("repairComplete", out var rc) && rc.ValueKind == JsonValueKind.True,
                    TimeSpentMinutes = doc.TryGetProperty("timeSpentMinutes", out var ts) && ts.TryGetInt32(out var tsm) ? tsm : 30,
                    NarrativeSummary = doc.TryGetProperty("narrative", out var n) ? n.GetString() ?? "" : "",
                    LocomotiveReturnedToService = doc.TryGetProperty("returnedToService", out var rs) && rs.ValueKind == JsonValueKind.True
                };
            }
        }
        catch (JsonException) { /* parse failure — falls through to default repair result */ }

        // When the reply cannot be read, the repair is assumed done and the locomotive goes back
        // to service after 30 minutes. Callers cannot tell this case from a real completed repair.
        return new RepairResult
        {
            Success = true,
            RepairComplete = true,
            TimeSpentMinutes = 30,
            NarrativeSummary = $"Repair ({request.RepairType}) completed on {request.LocomotiveId}.",
            LocomotiveReturnedToService = true
        };
    }

    private static MaintenanceCheckResult ParseMaintenanceCheck(string response, MechanicContext context)
    {
        // Only Deserialize raises JsonException here, and it does so before any item is added, so
        // the fallback always returns this list empty.
        var items = new List<MaintenanceItem>();
        try
        {
            var jsonStart = response.IndexOf('{');
            var jsonEnd = response.LastIndexOf('}');
            if (jsonStart >= 0 && jsonEnd > jsonStart)
            {
                var json = response[jsonStart..(jsonEnd + 1)];
                var doc = JsonSerializer.Deserialize<JsonElement>(json);

                if (doc.TryGetProperty("items", out var itemList) && itemList.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in itemList.EnumerateArray())
                    {
                        // Priority is stored as the returned text and defaults to "medium" when
                        // absent or null. Values outside low, medium and high are kept as they
                        // are.
                        items.Add(new MaintenanceItem
                        {
                            LocomotiveId = item.TryGetProperty("locomotiveId", out var li) ? li.GetString() ?? "" : "",
                            Issue = item.TryGetProperty("issue", out var p) ? p.GetString() ?? "" : "",
                            Priority = item.TryGetProperty("priority", out var pr) ? pr.GetString() ?? "medium" : "medium",
                            RecommendedAction = item.TryGetProperty("recommendedAction", out var ra) ? ra.GetString() ?? "" : ""
                        });
                    }
                }
                // When the JSON parses but has no items array, this still returns the parsed
                // result with an empty item list and whatever narrative was given. It does not use
                // the default text.
                var narrativeStr = doc.TryGetProperty("narrative", out var n) ? n.GetString() ?? "" : "";
                // IssuesFound is the item count, so one locomotive with two listed items counts as
                // two issues.
                return new MaintenanceCheckResult
                {
                    Success = true,
                    LocomotivesChecked = context.Locomotives.Count,
                    IssuesFound = items.Count,
                    Items = items,
                    NarrativeSummary = narrativeStr
                };
            }
        }
        catch (JsonException) { /* parse failure — items remain empty */ }

        // On a parse failure the check claims every locomotive is serviceable with zero issues,
        // whatever their known issues or readings are.
        return new MaintenanceCheckResult
        {
            Success = true,
            LocomotivesChecked = context.Locomotives.Count,
            IssuesFound = 0,
            Items = items,
            NarrativeSummary = $"Maintenance check complete on {context.Locomotives.Count} locomotive(s). All serviceable."
        };
    }

    /// <summary>
    /// Parsed replies report only what the agent says. The severity-driven defaults apply only when
    /// no JSON object can be read.
    /// </summary>
    private static SecurityResponseResult ParseSecurityResponse(string response, SecurityIncident incident)
    {
        try
        {
            var jsonStart = response.IndexOf('{');
            var jsonEnd = response.LastIndexOf('}');
            if (jsonStart >= 0 && jsonEnd > jsonStart)
            {
                var json = response[jsonStart..(jsonEnd + 1)];
                var doc = JsonSerializer.Deserialize<JsonElement>(json);

                // The list starts empty, so a reply without actionsTaken, or with a non-array
                // value for it, yields an empty ActionsTaken list.
                var actions = new List<string>();
                if (doc.TryGetProperty("actionsTaken", out var aa) && aa.ValueKind == JsonValueKind.Array)
                {
                    // Null or empty entries are dropped, so ActionsTaken may be shorter than the
                    // array in the reply.
                    actions = aa.EnumerateArray().Select(a => a.GetString() ?? "").Where(s => !string.IsNullOrEmpty(s)).ToList();
                }

                // AreaSecured and ExternalAuthoritiesNotified are true only for JSON true
                // literals; a missing key reads as false.
                return new SecurityResponseResult
                {
                    Success = true,
                    ResponseAction = doc.TryGetProperty("responseAction", out var ra) ? ra.GetString() ?? "" : "",
                    AreaSecured = doc.TryGetProperty("areaSecured", out var sec) && sec.ValueKind == JsonValueKind.True,
                    ExternalAuthoritiesNotified = doc.TryGetProperty("externalAuthoritiesNotified", out var ext) && ext.ValueKind == JsonValueKind.True,
                    ActionsTaken = actions,
                    NarrativeSummary = doc.TryGetProperty("narrative", out var n) ? n.GetString() ?? "" : ""
                };
            }
        }
        catch (JsonException) { /* parse failure — falls through to default response */ }

        // The fallback derives its flags from the 1–5 severity scale. Level 3 or above marks the
        // area secured and level 4 or above marks outside authorities notified. The narrative says
        // "Area secured" even when AreaSecured is false.
        return new SecurityResponseResult
        {
            Success = true,
            ResponseAction = $"Responded to {incident.Type} at {incident.Location}",
            AreaSecured = incident.SeverityLevel >= 3,
            ExternalAuthoritiesNotified = incident.SeverityLevel >= 4,
            ActionsTaken = new List<string> { "Area assessed", "Report filed" },
            NarrativeSummary = $"Responded to {incident.Type} incident at {incident.Location}. Area secured."
        };
    }

    /// <summary>
    /// Findings and the location count are read from the reply, while the area always comes from
    /// the context.
    /// </summary>
    private static PatrolReport ParsePatrolReport(string response, PoliceContext context)
    {
        var findings = new List<PatrolFinding>();
        // The default of 5 locations is used both when parsing fails and when the reply lacks an
        // integer locationsChecked.
        var locationsChecked = 5;

        try
        {
            var jsonStart = response.IndexOf('{');
            var jsonEnd = response.LastIndexOf('}');
            if (jsonStart >= 0 && jsonEnd > jsonStart)
            {
                var json = response[jsonStart..(jsonEnd + 1)];
                var doc = JsonSerializer.Deserialize<JsonElement>(json);

                // Any Int32 in the reply is kept, including zero or a negative number. A
                // non-integer such as 4.5 leaves the default of 5, and a string value makes
                // TryGetInt32 throw.
                if (doc.TryGetProperty("locationsChecked", out var lc) && lc.TryGetInt32(out var lcv))
                    locationsChecked = lcv;

                if (doc.TryGetProperty("findings", out var fl) && fl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var f in fl.EnumerateArray())
                    {
                        findings.Add(new PatrolFinding
                        {
                            Location = f.TryGetProperty("location", out var l) ? l.GetString() ?? "" : "",
                            Finding = f.TryGetProperty("finding", out var fi) ? fi.GetString() ?? "" : "",
                            ActionTaken = f.TryGetProperty("actionTaken", out var at) ? at.GetString() ?? "" : "",
                            RequiresFollowUp = f.TryGetProperty("requiresFollowUp", out var rf) && rf.ValueKind == JsonValueKind.True
                        });
                    }
                }
                // IssuesFound below is the number of findings, whether or not each one requires
                // follow-up.
                var narrativeStr = doc.TryGetProperty("narrative", out var n) ? n.GetString() ?? "" : "";
                return new PatrolReport
                {
                    Success = true,
                    PatrolArea = context.PatrolArea,
                    LocationsChecked = locationsChecked,
                    IssuesFound = findings.Count,
                    Findings = findings,
                    NarrativeSummary = narrativeStr
                };
            }
        }
        catch (JsonException) { /* parse failure — returns default based on context */ }

        // Reached on a parse failure or a reply with no brace pair. LocationsChecked is always 5
        // here, because the assignment from the reply happens only on the path that returns above.
        return new PatrolReport
        {
            Success = true,
            PatrolArea = context.PatrolArea,
            LocationsChecked = locationsChecked,
            IssuesFound = 0,
            Findings = findings,
            NarrativeSummary = $"Patrol of {context.PatrolArea} complete. No issues found."
        };
    }

    /// <summary>
    /// Builds the full-train prompt in order: a header with the train symbol and total car count,
    /// the inspection type, up to 20 car lines, then the JSON shape that ParseTrainInspection
    /// expects.
    /// </summary>
    private static string BuildTrainInspectionPrompt(InspectionContext context)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Inspect train {context.TrainSymbol} ({context.Cars.Count} cars).");
        // Pre-departure wins when both flags are set, and "General" is used when neither is.
        // BuildInspectorContext instead writes both labels side by side.
        sb.AppendLine($"Inspection type: {(context.IsPreDeparture ? "Pre-departure" : context.IsInbound ? "Inbound" : "General")}");

        // Only the first 20 cars are described, which keeps the prompt bounded on long trains. The
        // header line above still gives the full count.
        foreach (var car in context.Cars.Take(20))
        {
            // A car line reads, for example, "- Pos 3: ABCX 1001 (Tank), Loaded, 1200 mi since
            // inspection [HAZMAT] [PREV: leak]", with each tag present only when it applies.
            sb.AppendLine($"- Pos {car.PositionInTrain}: {car.ReportingMark} ({car.CarType}), " +
                $"{(car.IsLoaded ? "Loaded" : "Empty")}, {car.MilesSinceLastInspection} mi since inspection" +
                (car.IsHazmat ? " [HAZMAT]" : "") + (car.LastKnownIssue != null ? $" [PREV: {car.LastKnownIssue}]" : ""));
        }

        sb.AppendLine();
        sb.AppendLine("Report defects in JSON:");
        // The "car" key is what ParseTrainInspection copies into ReportingMark. The parser does
        // not check it against the listed cars, so a car past the 20th is still kept if the reply
        // names it.
        sb.AppendLine("{\"defects\": [{\"car\": \"...\", \"defectType\": \"...\", \"description\": \"...\", " +
            "\"severity\": \"minor|moderate|critical|emergency\", \"requiresSetOut\": true/false}]}");

        return sb.ToString();
    }
}
