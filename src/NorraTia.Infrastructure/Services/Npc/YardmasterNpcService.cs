/*
 * Turns a snapshot of one rail yard into prompts for a yardmaster NPC, sends them through the
 * shared agent service, and converts the replies into typed results. Each AI-backed operation
 * first builds an NpcContext from tracks, trains and car issues. Yard evaluation then calls
 * MakeDecisionAsync; the other operations call SendMessageAsync on a newly created conversation.
 * Replies expected as JSON are read from the outermost braces. When that yields nothing usable,
 * track assignment and switchlists fall back to rules computed from the yard data itself. All
 * public operations except road crew coordination catch exceptions, log them and return an Error
 * result.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using SwitchMoveType = NorraTia.Domain.Enums.RailCommand.SwitchMoveType;

namespace NorraTia.Infrastructure.Services.Npc;

/// <summary>
/// Yardmaster NPC service. Wraps the
/// shared INpcAgentService with role-specific context for
/// yard management operations across all eras.
/// </summary>
public class YardmasterNpcService : IYardmasterNpcService
{
    /// <summary>
    /// Shared agent that performs every model call made by this class; the yard-specific work here
    /// is only prompt text and result parsing.
    /// </summary>
    private readonly INpcAgentService _agentService;
    private readonly NpcPromptBuilder _promptBuilder;
    private readonly ILogger<YardmasterNpcService> _logger;

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    public YardmasterNpcService(
        INpcAgentService agentService,
        NpcPromptBuilder promptBuilder,
        ILogger<YardmasterNpcService> logger)
    {
        _agentService = agentService;
        _promptBuilder = promptBuilder;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<YardDecisionResult> EvaluateYardAsync(
        NpcPersona yardmaster,
        YardContext yard,
        CancellationToken cancellationToken = default)
    {
        // Started before any context is built, so ResponseTimeMs covers prompt building, the agent
        // call and action parsing, not just the model round trip.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Track lines, inbound and outbound trains and detected issues go into the base
            // context; the record copy below adds crews and industries as role-specific text.
            var context = BuildNpcContext(yardmaster, yard);
            // Yard evaluation is the only operation that builds a session assignment, because
            // MakeDecisionAsync takes one and SendMessageAsync does not.
            var assignment = BuildAssignment(yardmaster, yard);

            // Add yard-specific context
            var yardContext = context with
            {
                RoleSpecificContext = BuildYardStatePrompt(yard)
            };

            // The decision call returns a summary plus a separate Actions payload, which is parsed
            // below into prioritised yard actions.
            var result = await _agentService.MakeDecisionAsync(
                yardmaster, assignment, yardContext, cancellationToken);

            if (!result.Success)
            {
                // A failed result with no message still produces a readable error instead of a
                // null message.
                return YardDecisionResult.Error(result.ErrorMessage ?? "Decision failed");
            }

            // Two stages: the raw Actions text becomes a list of strings, and each string is then
            // keyword-classified with a priority matching its position in that list.
            var yardActions = ParseYardActions(ParseActionsJson(result.Actions));

            stopwatch.Stop();
            return new YardDecisionResult
            {
                Success = true,
                Summary = result.Decision,
                Actions = yardActions,
                CreditsCharged = result.CreditsCharged,
                ModelUsed = result.ModelUsed,
                ResponseTimeMs = (int)stopwatch.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation raised through the token, is logged and turned
            // into an error result instead of being rethrown.
            _logger.LogError(ex, "Failed to evaluate yard for yardmaster {YardmasterId}", yardmaster.Id);
            return YardDecisionResult.Error($"Yard evaluation failed: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<TrackAssignmentResult> AssignReceivingTrackAsync(
        NpcPersona yardmaster,
        InboundTrainInfo train,
        YardContext yard,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var npcContext = BuildNpcContext(yardmaster, yard);
            // The prompt lists only receiving tracks with room left and asks for a JSON object
            // with trackId, trackName and reasoning, which ParseTrackAssignment reads.
            var prompt = BuildTrackAssignmentPrompt(train, yard);

            // A new conversation object is created for each request, so no earlier exchange is
            // passed along from here.
            var conversation = NpcSessionConversation.Create(
                yardmaster.OrganizationId,
                Guid.Empty,
                yardmaster.Id,
                null,
                yard.GameTime);

            var result = await _agentService.SendMessageAsync(
                yardmaster, conversation, prompt, npcContext, cancellationToken);

            if (!result.Success)
            {
                return TrackAssignmentResult.Error(result.ErrorMessage ?? "Assignment failed");
            }

            // Parsing never fails on a bad reply; it falls back to choosing a receiving track from
            // the yard data, and only errors when the yard has no receiving track.
            return ParseTrackAssignment(result.Response, train, yard);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to assign track for {Train}", train.Symbol);
            return TrackAssignmentResult.Error($"Track assignment failed: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<SwitchlistResult> GenerateSwitchlistAsync(
        NpcPersona yardmaster,
        SwitchlistRequest request,
        YardContext yard,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var npcContext = BuildNpcContext(yardmaster, yard);
            // The prompt content depends on the switchlist type, and it always ends by asking for
            // moves and estimatedMinutes in JSON.
            var prompt = BuildSwitchlistPrompt(request, yard);

            var conversation = NpcSessionConversation.Create(
                yardmaster.OrganizationId,
                Guid.Empty,
                yardmaster.Id,
                null,
                yard.GameTime);

            var result = await _agentService.SendMessageAsync(
                yardmaster, conversation, prompt, npcContext, cancellationToken);

            if (!result.Success)
            {
                return SwitchlistResult.Error(result.ErrorMessage ?? "Switchlist generation failed");
            }

            // ParseSwitchlist returns a successful result even when the reply is unusable, because
            // it substitutes rule-based moves.
            return ParseSwitchlist(result.Response, request, yard);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate switchlist for {Type}", request.Type);
            return SwitchlistResult.Error($"Switchlist generation failed: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<NpcResponseResult> CoordinateWithRoadCrewAsync(
        NpcPersona yardmaster,
        string trainSymbol,
        string crewMessage,
        YardContext yard,
        CancellationToken cancellationToken = default)
    {
        // No try/catch wraps this method, so exceptions from context building or the agent call
        // reach the caller.
        var npcContext = BuildNpcContext(yardmaster, yard);

        // Train symbols are matched with exact, case-sensitive string equality against both lists.
        var outbound = yard.OutboundTrains.FirstOrDefault(t => t.Symbol == trainSymbol);
        var inbound = yard.InboundTrains.FirstOrDefault(t => t.Symbol == trainSymbol);

        var contextBuilder = new StringBuilder();
        // Append rather than AppendLine keeps the crew message on the first line, and each status
        // branch starts its own line.
        contextBuilder.Append($"[Road crew for {trainSymbol}]: {crewMessage}");

        // If the symbol appears in both lists, only the outbound status is reported; if it appears
        // in neither, the message is sent without a status line.
        if (outbound != null)
        {
            contextBuilder.AppendLine();
            contextBuilder.AppendLine($"Train status: {outbound.Status}, Track: {outbound.DepartureTrack}, " +
                $"Cars: {outbound.CurrentCarCount}/{outbound.TargetCarCount}, " +
                $"Power: {(outbound.PowerAssigned ? "Yes" : "No")}, " +
                $"Brake test: {(outbound.BrakeTestComplete ? "Complete" : "Needed")}");
        }
        else if (inbound != null)
        {
            contextBuilder.AppendLine();
            contextBuilder.AppendLine($"Train status: {inbound.Status}, Track: {inbound.AssignedTrack}, " +
                $"Cars: {inbound.CarCount}");
        }

        // Add yard state context
        npcContext = npcContext with
        {
            RoleSpecificContext = BuildYardStatePrompt(yard)
        };

        var conversation = NpcSessionConversation.Create(
            yardmaster.OrganizationId,
            Guid.Empty,
            yardmaster.Id,
            null,
            yard.GameTime);

        // The agent's result is returned unchanged, so callers see its Success flag and error
        // message directly.
        return await _agentService.SendMessageAsync(
            yardmaster, conversation, contextBuilder.ToString(), npcContext, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<YardInventoryReport> GetYardInventoryAsync(
        NpcPersona yardmaster,
        YardContext yard,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var totalCars = yard.Cars.Count;
            // A car counts as loaded if its LoadStatus is "Loaded" or it has any commodity; every
            // other car is counted as empty. For example, 10 cars with 3 marked Loaded and 2 more
            // carrying a commodity gives 5 loaded and 5 empty.
            var loadedCars = yard.Cars.Count(c => c.LoadStatus == "Loaded" || !string.IsNullOrEmpty(c.Commodity));
            var emptyCars = totalCars - loadedCars;
            var badOrderCars = yard.Cars.Count(c => c.IsBadOrder);
            var foreignCars = yard.Cars.Count(c => c.IsForeignCar);
            // Occupied counts tracks of every type, while available counts only unoccupied
            // receiving and classification tracks, so the two need not add up to the track total.
            var tracksOccupied = yard.Tracks.Count(t => t.IsOccupied);
            var tracksAvailable = yard.Tracks.Count(t => !t.IsOccupied &&
                (t.TrackType == YardTrackType.Receiving || t.TrackType == YardTrackType.Classification));
            var totalCapacity = yard.Tracks.Sum(t => t.CapacityCars);
            // Cars divided by the summed car capacity of all tracks, as a percentage: 45 cars over
            // 60 capacity gives 75.0. A yard with zero total capacity reports 0 instead of
            // dividing by zero.
            var utilization = totalCapacity > 0 ? (double)totalCars / totalCapacity * 100.0 : 0;

            // Group cars by destination
            var carsByDest = yard.Cars
                .Where(c => !string.IsNullOrEmpty(c.Destination))
                .GroupBy(c => c.Destination!)
                .ToDictionary(g => g.Key, g => g.Count());

            var carsByType = yard.Cars
                .GroupBy(c => c.CarType)
                .ToDictionary(g => g.Key, g => g.Count());

            // Use AI for narrative summary
            var context = BuildNpcContext(yardmaster, yard);
            // The model only receives these precomputed figures, rounded to whole percent, and is
            // asked for a short in-character narrative.
            var prompt = $"Provide a brief yardmaster's summary of yard conditions. " +
                $"Yard has {totalCars} cars ({loadedCars} loaded, {emptyCars} empty, {badOrderCars} bad orders). " +
                $"Utilization: {utilization:F0}%. {yard.InboundTrains.Count} inbound, {yard.OutboundTrains.Count} outbound trains. " +
                $"Keep it under 3 sentences, in character.";

            var conversation = NpcSessionConversation.Create(
                yardmaster.OrganizationId,
                Guid.Empty,
                yardmaster.Id,
                null,
                yard.GameTime);

            // A failed narrative call does not fail the report; the figures stand and a plain
            // capacity sentence replaces the narrative.
            var aiResult = await _agentService.SendMessageAsync(
                yardmaster, conversation, prompt, context, cancellationToken);

            return new YardInventoryReport
            {
                Success = true,
                TotalCars = totalCars,
                LoadedCars = loadedCars,
                EmptyCars = emptyCars,
                BadOrderCars = badOrderCars,
                ForeignCars = foreignCars,
                TracksOccupied = tracksOccupied,
                TracksAvailable = tracksAvailable,
                YardUtilizationPercent = utilization,
                CarsByDestination = carsByDest,
                CarsByType = carsByType,
                NarrativeSummary = aiResult.Success ? aiResult.Response :
                    $"Yard at {utilization:F0}% capacity with {totalCars} cars.",
                CreditsCharged = aiResult.CreditsCharged
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get yard inventory");
            return YardInventoryReport.Error($"Inventory report failed: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<YardmasterTool> GetAvailableTools(RailroadEra era)
    {
        // All eras get basic tools
        var tools = new List<YardmasterTool>
        {
            new YardmasterTool
            {
                // The six base tools come first in every list, followed by the era-specific ones.
                Name = "YardTrackStatus",
                Description = "View all yard tracks with occupancy and assignments"
            },
            new YardmasterTool
            {
                Name = "AssignTrack",
                Description = "Assign inbound train to a receiving track"
            },
            new YardmasterTool
            {
                Name = "SwitchlistGenerator",
                Description = "Generate switching orders for a crew"
            },
            new YardmasterTool
            {
                Name = "YardInventory",
                Description = "View complete car inventory by track, destination, or type"
            },
            new YardmasterTool
            {
                Name = "IndustryStatus",
                Description = "View local industry car orders and spots"
            },
            new YardmasterTool
            {
                Name = "BadOrderReport",
                Description = "View cars with mechanical defects"
            }
        };

        // Era-specific tools
        if (era == RailroadEra.Classic)
        {
            // Classic and Transition each add three tools, so those eras get nine in total.
            tools.Add(new YardmasterTool { Name = "CarCards", Description = "View car cards and waybills for routing" });
            tools.Add(new YardmasterTool { Name = "TelephoneDispatcher", Description = "Call the dispatcher via telephone" });
            tools.Add(new YardmasterTool { Name = "WhistleSignals", Description = "Direct crew movements with whistle/hand signals" });
        }
        else if (era == RailroadEra.Transition)
        {
            tools.Add(new YardmasterTool { Name = "RadioCrews", Description = "Radio communication with switch crews" });
            tools.Add(new YardmasterTool { Name = "CarCards", Description = "View car cards and waybills" });
            tools.Add(new YardmasterTool { Name = "HumpControl", Description = "Control hump retarders and routing" });
        }
        else
        {
            // Any era other than Classic or Transition lands here and gets four additions, ten
            // tools in total.
            tools.Add(new YardmasterTool { Name = "RadioCrews", Description = "Radio communication with switch crews" });
            tools.Add(new YardmasterTool { Name = "TYES", Description = "Terminal Yard Efficiency System - computer car tracking" });
            tools.Add(new YardmasterTool { Name = "HumpControl", Description = "Computer-controlled hump retarders" });
            tools.Add(new YardmasterTool { Name = "EDI", Description = "Electronic Data Interchange for car reporting" });
        }

        // A new list is built on every call, so callers never share an instance.
        return tools.AsReadOnly();
    }

    // ==========================================
    // Prompt Building
    // ==========================================

    private NpcContext BuildNpcContext(NpcPersona yardmaster, YardContext yard)
    {
        // One line per yard track, not per train, such as "  R1 (Receiving): 12/40 cars [Assigned:
        // X]"; the assignment and block tags appear only when set.
        var activeTrains = string.Join("\n",
            yard.Tracks.Select(t =>
                $"  {t.TrackName} ({t.TrackType}): {t.CurrentCarCount}/{t.CapacityCars} cars" +
                (!string.IsNullOrEmpty(t.AssignedTo) ? $" [Assigned: {t.AssignedTo}]" : "") +
                (!string.IsNullOrEmpty(t.BlockingDestination) ? $" [Block: {t.BlockingDestination}]" : "")));

        // Left null when there are no inbound trains, so the context field stays empty instead of
        // holding an empty string.
        var pendingOrders = yard.InboundTrains.Any()
            ? string.Join("\n", yard.InboundTrains.Select(t =>
                $"  {t.Symbol}: {t.CarCount} cars, {t.Status}" +
                (!string.IsNullOrEmpty(t.AssignedTrack) ? $", Track: {t.AssignedTrack}" : "")))
            : null;

        // Outbound train progress is carried in the RecentEvents field of the context.
        var outboundInfo = yard.OutboundTrains.Any()
            ? string.Join("\n", yard.OutboundTrains.Select(t =>
                $"  {t.Symbol}: {t.CurrentCarCount}/{t.TargetCarCount} cars, {t.Status}" +
                (!string.IsNullOrEmpty(t.DepartureTrack) ? $", Track: {t.DepartureTrack}" : "")))
            : null;

        var issues = new StringBuilder();
        var badOrders = yard.Cars.Count(c => c.IsBadOrder);
        if (badOrders > 0)
        {
            issues.AppendLine($"{badOrders} bad order car(s) need attention");
        }

        // Only foreign cars with more than three days on property are counted here, so a car at
        // exactly three days is not flagged.
        var foreignCars = yard.Cars.Where(c => c.IsForeignCar && c.DaysOnProperty > 3).ToList();
        if (foreignCars.Any())
        {
            issues.AppendLine($"{foreignCars.Count} foreign car(s) exceeding per diem threshold");
        }

        // A track is near capacity when it has two or fewer car spaces left; zero-capacity tracks
        // are excluded. A track of capacity 40 holding 38 cars has 2 left and is listed.
        var tracksNearCapacity = yard.Tracks.Where(t => t.RemainingCapacityCars <= 2 && t.CapacityCars > 0).ToList();
        if (tracksNearCapacity.Any())
        {
            issues.AppendLine($"{tracksNearCapacity.Count} track(s) near capacity: {string.Join(", ", tracksNearCapacity.Select(t => t.TrackName))}");
        }

        // CurrentIssues is null when none of the three checks added a line.
        return new NpcContext
        {
            GameTime = yard.GameTime,
            Era = yard.Era,
            Location = yard.YardName,
            Weather = yard.Weather,
            ActiveTrains = activeTrains,
            PendingOrders = pendingOrders,
            CurrentIssues = issues.Length > 0 ? issues.ToString() : null,
            RecentEvents = outboundInfo
        };
    }

    private static NpcSessionAssignment BuildAssignment(NpcPersona yardmaster, YardContext yard)
    {
        // The assignment code is "YM-" plus the yard name, so yard "North" gives "YM-North"; the
        // traffic level is always Moderate.
        return NpcSessionAssignment.Create(
            yardmaster.OrganizationId,
            Guid.Empty,
            $"YM-{yard.YardName}",
            $"Yardmaster - {yard.YardName}",
            NpcRole.Yardmaster,
            TrafficLevel.Moderate,
            yardmaster.Id,
            yard.YardName);
    }

    /// <summary>
    /// Used by evaluation and road crew coordination only; track assignment, switchlist and
    /// inventory calls send the base context without this block.
    /// </summary>
    private static string BuildYardStatePrompt(YardContext yard)
    {
        var sb = new StringBuilder();

        sb.AppendLine("## Yard State");
        sb.AppendLine($"Yard: {yard.YardName}");
        sb.AppendLine($"Total cars: {yard.Cars.Count}");
        sb.AppendLine($"Tracks: {yard.Tracks.Count} ({yard.Tracks.Count(t => t.IsOccupied)} occupied)");

        // The crew and industry sections are omitted entirely when their lists are empty.
        if (yard.SwitchCrews.Any())
        {
            sb.AppendLine();
            sb.AppendLine("## Switch Crews");
            foreach (var crew in yard.SwitchCrews)
            {
                // Busy crews are shown with their current assignment; available ones show only
                // "Available".
                sb.AppendLine($"- {crew.CrewName}: {(crew.IsAvailable ? "Available" : $"Working: {crew.CurrentAssignment}")}");
            }
        }

        if (yard.Industries.Any())
        {
            sb.AppendLine();
            sb.AppendLine("## Industries");
            foreach (var ind in yard.Industries)
            {
                sb.AppendLine($"- {ind.IndustryName}: {ind.CurrentCarCount}/{ind.SpotCapacity} spotted, {ind.PendingPickups} pickups, {ind.PendingSetouts} setouts pending");
            }
        }

        return sb.ToString();
    }

    private static string BuildTrackAssignmentPrompt(InboundTrainInfo train, YardContext yard)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Assign a receiving track for inbound train {train.Symbol}.");
        sb.AppendLine($"Cars: {train.CarCount}, Length: {train.LengthFeet}ft, Tonnage: {train.TonnageGross}T");
        if (train.BlockDestinations.Any())
        {
            sb.AppendLine($"Block destinations: {string.Join(", ", train.BlockDestinations)}");
        }
        sb.AppendLine();
        sb.AppendLine("Available receiving tracks:");

        // Only receiving tracks with at least one car of room are offered; free length is capacity
        // feet minus current length feet.
        foreach (var track in yard.Tracks.Where(t => t.TrackType == YardTrackType.Receiving && t.RemainingCapacityCars > 0))
        {
            sb.AppendLine($"- {track.TrackName}: {track.RemainingCapacityCars} cars remaining, {track.CapacityFeet - track.CurrentLengthFeet}ft available" +
                (!string.IsNullOrEmpty(track.AssignedTo) ? $" [Currently: {track.AssignedTo}]" : ""));
        }

        sb.AppendLine();
        sb.AppendLine("Choose the best track. Consider train length, existing occupancy, and blocking needs.");
        sb.AppendLine("Respond in JSON:");
        sb.AppendLine("```json");
        // These three key names must match the properties ParseTrackAssignment reads.
        sb.AppendLine("{\"trackId\": \"...\", \"trackName\": \"...\", \"reasoning\": \"...\"}");
        sb.AppendLine("```");

        return sb.ToString();
    }

    private static string BuildSwitchlistPrompt(SwitchlistRequest request, YardContext yard)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Generate a switchlist for: {request.Type}");

        if (!string.IsNullOrEmpty(request.TargetTrainSymbol))
        {
            sb.AppendLine($"Target train: {request.TargetTrainSymbol}");
        }

        if (!string.IsNullOrEmpty(request.TargetIndustry))
        {
            sb.AppendLine($"Target industry: {request.TargetIndustry}");
        }

        sb.AppendLine();

        switch (request.Type)
        {
            case SwitchlistType.Receiving:
                sb.AppendLine("Classify cars from receiving tracks to appropriate classification tracks by destination.");
                // A car is on a receiving track when its CurrentTrack equals the name of a track
                // of type Receiving.
                var receivingCars = yard.Cars.Where(c => yard.Tracks.Any(t =>
                    t.TrackType == YardTrackType.Receiving && t.TrackName == c.CurrentTrack)).ToList();
                if (receivingCars.Any())
                {
                    sb.AppendLine($"Cars to classify: {receivingCars.Count}");
                    // The count covers every such car, but only the first 20 are listed to keep
                    // the prompt short.
                    foreach (var c in receivingCars.Take(20))
                    {
                        sb.AppendLine($"  {c.ReportingMark} ({c.CarType}) → {c.Destination ?? "Local"}");
                    }
                }
                break;

            case SwitchlistType.Industry:
                sb.AppendLine("Spot cars at local industries from classification tracks.");
                var industryName = request.TargetIndustry;
                // The industry is found by exact name; if none matches, only the general spotting
                // instruction is sent.
                var ind = yard.Industries.FirstOrDefault(i => i.IndustryName == industryName);
                if (ind != null)
                {
                    sb.AppendLine($"Industry: {ind.IndustryName}, Spots: {ind.SpotCapacity}, " +
                        $"Current: {ind.CurrentCarCount}, Pending setouts: {ind.PendingSetouts}");
                }
                break;

            case SwitchlistType.Departure:
                // When no outbound train has the target symbol, no make-up lines are added for
                // this type.
                var depTrain = yard.OutboundTrains.FirstOrDefault(t => t.Symbol == request.TargetTrainSymbol);
                if (depTrain != null)
                {
                    sb.AppendLine($"Make up departure train {depTrain.Symbol} for {depTrain.Destination}.");
                    // Remaining cars are target minus current: a target of 50 with 42 already on
                    // gives "Need 8 more cars."
                    sb.AppendLine($"Need {depTrain.TargetCarCount - depTrain.CurrentCarCount} more cars.");
                }
                break;

            default:
                sb.AppendLine($"Execute {request.Type} switching operation.");
                break;
        }

        sb.AppendLine();
        sb.AppendLine("Respond with ordered car moves in JSON:");
        sb.AppendLine("```json");
        // The keys in this example (car, from, to, type, instruction, estimatedMinutes) are the
        // ones ParseSwitchlist reads.
        sb.AppendLine("{\"moves\": [{\"car\": \"BNSF 12345\", \"from\": \"Track 1\", \"to\": \"Track 5\", \"type\": \"classify\", \"instruction\": \"...\"}], \"estimatedMinutes\": N}");
        sb.AppendLine("```");

        return sb.ToString();
    }

    // ==========================================
    // Response Parsing
    // ==========================================

    private static List<string> ParseActionsJson(string? actionsJson)
    {
        // A null, empty or whitespace payload yields no actions.
        if (string.IsNullOrWhiteSpace(actionsJson))
        {
            return new List<string>();
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<JsonElement>(actionsJson);
            // For an array, string elements are kept as text and other elements as their raw JSON,
            // with empty strings dropped: ["Classify cars", 3] gives "Classify cars" and "3".
            if (parsed.ValueKind == JsonValueKind.Array)
            {
                return parsed.EnumerateArray()
                    .Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.ToString())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
            }
            // Valid JSON that is not an array, such as an object, is kept whole as a single
            // action.
            return new List<string> { actionsJson };
        }
        catch (JsonException)
        {
            // Text that is not JSON at all is treated as one free-form action.
            return new List<string> { actionsJson };
        }
    }

    private static List<YardAction> ParseYardActions(List<string> rawActions)
    {
        var yardActions = new List<YardAction>();
        var priority = 1;

        foreach (var action in rawActions)
        {
            var lower = action.ToLowerInvariant();
            // The first keyword match wins in this order, so "Pull bad order car to track 3"
            // becomes IndustryPull, not BadOrderPull or TrackAssignment. Matching is by substring,
            // so "spotted" also counts as "spot".
            var actionType = lower.Contains("classify") ? "Classify"
                : lower.Contains("spot") ? "IndustrySpot"
                : lower.Contains("pull") ? "IndustryPull"
                : lower.Contains("depart") || lower.Contains("makeup") ? "DepartureMakeup"
                : lower.Contains("bad order") || lower.Contains("rip") ? "BadOrderPull"
                : lower.Contains("assign") || lower.Contains("track") ? "TrackAssignment"
                : "General";

            // Priority follows the order the actions arrived in, starting at 1.
            yardActions.Add(new YardAction
            {
                ActionType = actionType,
                Priority = priority++,
                Description = action
            });
        }

        return yardActions;
    }

    private static TrackAssignmentResult ParseTrackAssignment(
        string response,
        InboundTrainInfo train,
        YardContext yard)
    {
        try
        {
            // Taking the text from the first '{' to the last '}' lets a reply wrapped in prose or
            // a code fence still parse; two separate objects in one reply make invalid JSON and
            // fall through to the fallback.
            var jsonStart = response.IndexOf('{');
            var jsonEnd = response.LastIndexOf('}');
            if (jsonStart >= 0 && jsonEnd > jsonStart)
            {
                var json = response.Substring(jsonStart, jsonEnd - jsonStart + 1);
                var parsed = JsonSerializer.Deserialize<JsonElement>(json);

                // GetString throws when a property is not a JSON string, which the catch below
                // turns into the fallback path.
                var trackId = parsed.TryGetProperty("trackId", out var t) ? t.GetString() ?? "" : "";
                var trackName = parsed.TryGetProperty("trackName", out var n) ? n.GetString() ?? "" : "";
                var reasoning = parsed.TryGetProperty("reasoning", out var r) ? r.GetString() ?? "" : "";

                // A reply is accepted if it names either an id or a name; the track it names is
                // returned as given, without looking it up in the yard.
                if (!string.IsNullOrEmpty(trackId) || !string.IsNullOrEmpty(trackName))
                {
                    return new TrackAssignmentResult
                    {
                        Success = true,
                        AssignedTrackId = trackId,
                        AssignedTrackName = trackName,
                        Reasoning = reasoning
                    };
                }
            }
        }
        catch (Exception)
        {
            // Fallback
        }

        // Fallback: find best receiving track
        var bestTrack = yard.Tracks
            .Where(t => t.TrackType == YardTrackType.Receiving && t.RemainingCapacityCars >= train.CarCount)
            .OrderByDescending(t => t.RemainingCapacityCars)
            .FirstOrDefault();

        // If no receiving track fits the whole train, the receiving track with the most room is
        // chosen anyway, even if it cannot hold all the cars.
        if (bestTrack == null)
        {
            bestTrack = yard.Tracks
                .Where(t => t.TrackType == YardTrackType.Receiving)
                .OrderByDescending(t => t.RemainingCapacityCars)
                .FirstOrDefault();
        }

        if (bestTrack != null)
        {
            return new TrackAssignmentResult
            {
                Success = true,
                AssignedTrackId = bestTrack.TrackId,
                AssignedTrackName = bestTrack.TrackName,
                Reasoning = $"Best available receiving track with {bestTrack.RemainingCapacityCars} car capacity remaining."
            };
        }

        // Reached only when the yard has no receiving tracks at all.
        return TrackAssignmentResult.Error("No receiving tracks available");
    }

    private static SwitchlistResult ParseSwitchlist(
        string response,
        SwitchlistRequest request,
        YardContext yard)
    {
        var moves = new List<YardSwitchMove>();
        // Used when the reply has moves but no integer estimatedMinutes, or when the JSON cannot
        // be read.
        var estimatedMinutes = 30; // Default

        try
        {
            var jsonStart = response.IndexOf('{');
            var jsonEnd = response.LastIndexOf('}');
            if (jsonStart >= 0 && jsonEnd > jsonStart)
            {
                var json = response.Substring(jsonStart, jsonEnd - jsonStart + 1);
                var parsed = JsonSerializer.Deserialize<JsonElement>(json);

                if (parsed.TryGetProperty("moves", out var movesArray) &&
                    movesArray.ValueKind == JsonValueKind.Array)
                {
                    var seq = 1;
                    foreach (var moveEl in movesArray.EnumerateArray())
                    {
                        var car = moveEl.TryGetProperty("car", out var c) ? c.GetString() ?? "" : "";
                        var from = moveEl.TryGetProperty("from", out var f) ? f.GetString() ?? "" : "";
                        var to = moveEl.TryGetProperty("to", out var t) ? t.GetString() ?? "" : "";
                        var instruction = moveEl.TryGetProperty("instruction", out var i) ? i.GetString() : null;
                        var typeStr = moveEl.TryGetProperty("type", out var ty) ? ty.GetString() ?? "" : "";

                        // Matching is case-insensitive; "kick", an unknown type or a missing type
                        // all map to Classify.
                        var moveType = typeStr.ToLowerInvariant() switch
                        {
                            "classify" => SwitchMoveType.Classify,
                            "spot" => SwitchMoveType.Spot,
                            "pull" or "pickup" => SwitchMoveType.Pickup,
                            "runaround" => SwitchMoveType.RunAround,
                            "lift" or "couple" => SwitchMoveType.Lift,
                            "setout" => SwitchMoveType.SetOut,
                            "kick" => SwitchMoveType.Classify,
                            _ => SwitchMoveType.Classify
                        };

                        // Sequence numbers follow the order of the moves in the reply, starting at
                        // 1.
                        moves.Add(new YardSwitchMove
                        {
                            Sequence = seq++,
                            CarReportingMark = car,
                            FromTrack = from,
                            ToTrack = to,
                            Instruction = instruction,
                            MoveType = moveType
                        });
                    }
                }

                // The estimate is read only when it is a JSON number that fits an Int32; it is
                // replaced below if the rule-based moves are used.
                if (parsed.TryGetProperty("estimatedMinutes", out var est) && est.TryGetInt32(out var minutes))
                {
                    estimatedMinutes = minutes;
                }
            }
        }
        catch (Exception)
        {
            // Fallback to basic switchlist
        }

        // If no moves parsed, generate basic ones
        if (!moves.Any())
        {
            // Rule-based moves replace the model's moves whenever none were parsed, whether the
            // reply was empty, invalid or had an empty moves array.
            moves = GenerateFallbackMoves(request, yard);
            // Five minutes per fallback move: 4 moves give 20. If the fallback also finds nothing,
            // the estimate is 0 and the result still reports success with no moves.
            estimatedMinutes = moves.Count * 5;
        }

        // The id combines the current UTC date with the first six hex characters of a new Guid in
        // upper case, such as "SL-20240101-3FA2B1" in shape.
        var switchlistId = $"SL-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid().ToString("N")[..6].ToUpper()}";

        return new SwitchlistResult
        {
            Success = true,
            SwitchlistId = switchlistId,
            Moves = moves,
            EstimatedTimeMinutes = estimatedMinutes,
            AssignedCrewId = request.AssignToCrewId
        };
    }

    private static List<YardSwitchMove> GenerateFallbackMoves(
        SwitchlistRequest request,
        YardContext yard)
    {
        var moves = new List<YardSwitchMove>();
        var seq = 1;

        switch (request.Type)
        {
            case SwitchlistType.Receiving:
                // Takes at most 10 cars that sit on receiving tracks, in yard list order.
                foreach (var car in yard.Cars.Where(c =>
                    yard.Tracks.Any(t => t.TrackType == YardTrackType.Receiving && t.TrackName == c.CurrentTrack)).Take(10))
                {
                    // Prefers a classification track blocked for the car's destination; a car with
                    // no destination matches a classification track that also has no block.
                    var targetTrack = yard.Tracks.FirstOrDefault(t =>
                        t.TrackType == YardTrackType.Classification &&
                        t.BlockingDestination == car.Destination);
                    // Otherwise any classification track is used; if the yard has none, the car is
                    // skipped.
                    targetTrack ??= yard.Tracks.FirstOrDefault(t => t.TrackType == YardTrackType.Classification);
                    if (targetTrack != null)
                    {
                        moves.Add(new YardSwitchMove
                        {
                            Sequence = seq++,
                            CarReportingMark = car.ReportingMark,
                            FromTrack = car.CurrentTrack,
                            ToTrack = targetTrack.TrackName,
                            MoveType = SwitchMoveType.Classify,
                            Instruction = $"Classify to {car.Destination ?? "local"}"
                        });
                    }
                }
                break;

            case SwitchlistType.Industry:
                // Takes at most 5 cars whose IndustrySpot equals the requested industry; with no
                // target industry, no car can match because IndustrySpot must be non-empty.
                foreach (var car in yard.Cars.Where(c =>
                    !string.IsNullOrEmpty(c.IndustrySpot) &&
                    c.IndustrySpot == request.TargetIndustry).Take(5))
                {
                    moves.Add(new YardSwitchMove
                    {
                        Sequence = seq++,
                        CarReportingMark = car.ReportingMark,
                        FromTrack = car.CurrentTrack,
                        ToTrack = request.TargetIndustry ?? "Industry",
                        MoveType = SwitchMoveType.Spot,
                        Instruction = $"Spot at {request.TargetIndustry}"
                    });
                }
                // Departure and all other switchlist types produce no fallback moves.
                break;
        }

        return moves;
    }
}
