/*
 * Enriches one stored railroad history event with text and metadata from an Azure OpenAI chat
 * model, saves it, and can then send a follow-up wire command. HandleAsync loads the event and
 * returns early when it already has a long description. Otherwise it picks one of three
 * strategies: one call to the _gpt4oDeployment, one call to the _gpt5Deployment, or a research
 * call to the _o3Deployment whose parsed findings feed a _gpt5Deployment writing call. Each
 * strategy builds a system and a user prompt, prices token usage with CalculateCost and passes the
 * reply text to ParseEnrichmentResponse. HandleAsync copies that result onto the entity before
 * SaveChangesAsync, and any exception comes back as an unsuccessful result rather than being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Azure.AI.OpenAI;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OpenAI.Chat;
using ChatMessage = OpenAI.Chat.ChatMessage;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailroadHistory;

/// <summary>
/// Implements ICommandHandler for EnrichHistoricalEventCommand and keeps no per-request state in
/// fields, so all request data travels through method parameters and the returned result.
/// </summary>
public class EnrichHistoricalEventCommandHandler : ICommandHandler<EnrichHistoricalEventCommand, EnrichHistoricalEventResult>
{
    private readonly IApplicationDbContext _context;
    private readonly AzureOpenAIClient _azureOpenAIClient;
    private readonly IDispatcher _dispatcher;
    private readonly IConfiguration _configuration;
    private readonly ILogger<EnrichHistoricalEventCommandHandler> _logger;
    /// <summary>
    /// Deployment names are read once in the constructor; each strategy passes one of them to
    /// GetChatClient and also records it in the result's ModelsUsed list.
    /// </summary>
    private readonly string _gpt4oDeployment;
    private readonly string _gpt5Deployment;
    private readonly string _o3Deployment;

    // Pricing per 1K tokens
    private static readonly decimal Gpt4oInputPer1K = 0.0025m;
    private static readonly decimal Gpt4oOutputPer1K = 0.010m;
    private static readonly decimal Gpt5InputPer1K = 0.005m;
    private static readonly decimal Gpt5OutputPer1K = 0.015m;
    /// <summary>
    /// The O3 rates apply only to the hybrid research phase, while the Gpt5 rates cover both the
    /// premium pass and the hybrid writing phase.
    /// </summary>
    private static readonly decimal O3InputPer1K = 0.010m;
    private static readonly decimal O3OutputPer1K = 0.040m;

    public EnrichHistoricalEventCommandHandler(
        IApplicationDbContext context,
        AzureOpenAIClient azureOpenAIClient,
        IDispatcher dispatcher,
        IConfiguration configuration,
        ILogger<EnrichHistoricalEventCommandHandler> logger)
    {
        _context = context;
        _azureOpenAIClient = azureOpenAIClient;
        _dispatcher = dispatcher;
        _configuration = configuration;
        _logger = logger;
        // A missing configuration key falls back to the literal name after ??, so the handler can
        // be built without a RailroadHistory:Models section.
        _gpt4oDeployment = configuration["RailroadHistory:Models:Gpt4o"] ?? "gpt-4o";
        _gpt5Deployment = configuration["RailroadHistory:Models:Gpt5"] ?? "gpt-5";
        _o3Deployment = configuration["RailroadHistory:Models:O3"] ?? "o3";
    }

    /// <summary>
    /// Runs lookup, skip check, strategy call, entity update, save and optional wire step in that
    /// order; every path returns a result object, since the outer catch turns exceptions into
    /// failures.
    /// </summary>
    public async Task<EnrichHistoricalEventResult> HandleAsync(EnrichHistoricalEventCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Rows with DeletedAt set are treated as absent, so enriching a soft-deleted event
            // returns the not-found failure.
            var historicalEvent = await _context.RailroadHistoricalEvents
                .FirstOrDefaultAsync(e => e.Id == command.HistoricalEventId && e.DeletedAt == null, cancellationToken);

            if (historicalEvent == null)
            {
                return new EnrichHistoricalEventResult { Success = false, ErrorMessage = "Historical event not found" };
            }

            // Skip if already has detailed description (unless OverwriteExisting is true)
            if (!string.IsNullOrWhiteSpace(historicalEvent.DetailedDescription) &&
                historicalEvent.DetailedDescription.Length > 200 &&
                !command.OverwriteExisting)
            {
                // The skip needs all three conditions: non-blank text, more than 200 characters
                // and OverwriteExisting false, so a 200-character description is still enriched.
                // This early return reports success with the stored values, sets no token counts
                // or cost, and saves nothing.
                _logger.LogInformation("Skipping enrichment for event {EventId} - already has detailed description", command.HistoricalEventId);
                return new EnrichHistoricalEventResult
                {
                    Success = true,
                    EnrichedDescription = historicalEvent.DetailedDescription,
                    EventType = historicalEvent.EventType,
                    RailroadName = historicalEvent.RailroadName,
                    Location = historicalEvent.Location,
                    Country = historicalEvent.Country,
                    StrategyUsed = command.Strategy
                };
            }

            // Any Strategy value outside the three named cases runs the standard single-call path,
            // and the returned StrategyUsed then reports Standard.
            _logger.LogInformation(
                "Enriching historical event with AI ({Strategy}): {Title} ({MonthDay}/{Year})",
                command.Strategy, historicalEvent.Title, historicalEvent.MonthDay, historicalEvent.EventYear);

            // Execute based on strategy
            var result = command.Strategy switch
            {
                EnrichmentStrategy.Standard => await ExecuteStandardStrategy(historicalEvent, cancellationToken),
                EnrichmentStrategy.Premium => await ExecutePremiumStrategy(historicalEvent, cancellationToken),
                EnrichmentStrategy.HybridResearchAndWrite => await ExecuteHybridStrategy(historicalEvent, command.ResearchEffort, cancellationToken),
                _ => await ExecuteStandardStrategy(historicalEvent, cancellationToken)
            };

            // A failed strategy result is returned as is before UpdateDetails, so the entity stays
            // unchanged and nothing is saved.
            if (!result.Success)
            {
                return result;
            }

            // Update historical event with enriched content
            historicalEvent.UpdateDetails(
                title: historicalEvent.Title,
                shortDescription: historicalEvent.ShortDescription,
                detailedDescription: result.EnrichedDescription ?? historicalEvent.DetailedDescription,
                eventType: result.EventType ?? historicalEvent.EventType,
                railroadName: result.RailroadName ?? historicalEvent.RailroadName,
                location: result.Location ?? historicalEvent.Location,
                country: result.Country ?? historicalEvent.Country,
                keywords: string.Join(", ", result.Keywords),
                sourceUrl: historicalEvent.SourceUrl,
                sourceAttribution: historicalEvent.SourceAttribution,
                imageUrl: historicalEvent.ImageUrl
            );

            // UpdateDetails above keeps title, short description, source and image as stored and
            // takes each AI field only when it is non-null, so a null railroadName leaves the
            // stored one. Keywords are always replaced by the reply's list joined with ", ":
            // [bridge, steam] becomes "bridge, steam", and an empty list gives an empty string. A
            // missing suggestedPriority reads as 0 and, like any negative value, is skipped here.
            if (result.SuggestedPriority > 0)
            {
                historicalEvent.SetPriority(result.SuggestedPriority);
            }

            // The save happens before any wire command is sent, so the enrichment stays persisted
            // even if the wire step throws. In that case the catch below still reports Success
            // false to the caller.
            await _context.SaveChangesAsync(cancellationToken);

            // ============================================================
            // GENERATE WIRE POST
            // ============================================================
            if (command.GenerateWirePost)
            {
                // GenerateWirePost, SystemUserId and SystemOrganizationId must all be set. If
                // either id is missing, the wire step is skipped without a log entry and the
                // result still reports success.
                if (command.SystemUserId.HasValue)
                {
                    if (command.SystemOrganizationId.HasValue)
                    {
                        var wireResult = await _dispatcher.SendAsync<GenerateRailroadHistoryWireResult>(new GenerateRailroadHistoryWireCommand
                        {
                            HistoricalEventId = command.HistoricalEventId,
                            SystemUserId = command.SystemUserId.Value,
                            SystemOrganizationId = command.SystemOrganizationId.Value
                        }, cancellationToken);

                        // A failed wire result only leaves WireId unset; the enrichment result
                        // keeps Success true.
                        if (wireResult.Success)
                        {
                            result.WireId = wireResult.WireId;
                        }
                    }
                }
            }

            _logger.LogInformation(
                "Successfully enriched historical event {EventId} using {Strategy}: Type={EventType}, Railroad={Railroad}, Priority={Priority}, Cost=${Cost:F4}",
                command.HistoricalEventId, result.StrategyUsed, result.EventType, result.RailroadName, result.SuggestedPriority, result.Cost);

            return result;
        }
        catch (Exception ex)
        {
            // Every exception is logged here and turned into a failure result carrying only the
            // exception message. That includes cancellation, chat call errors, research JSON
            // errors and dispatcher errors.
            _logger.LogError(ex, "Error enriching historical event {EventId}", command.HistoricalEventId);
            return new EnrichHistoricalEventResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Standard enrichment: Single-pass with GPT-4o
    /// </summary>
    private async Task<EnrichHistoricalEventResult> ExecuteStandardStrategy(
        RailroadHistoricalEvent historicalEvent,
        CancellationToken cancellationToken)
    {
        var chatClient = _azureOpenAIClient.GetChatClient(_gpt4oDeployment);
        var chatOptions = AzureOpenAIHelper.CreateJsonChatOptions(_gpt4oDeployment, temperature: 0.7f, maxOutputTokens: 2000);

        var messages = new List<ChatMessage>
        {
            new SystemChatMessage(BuildStandardSystemPrompt()),
            new UserChatMessage(BuildUserPrompt(historicalEvent))
        };

        var response = await chatClient.CompleteChatAsync(messages, chatOptions, cancellationToken);
        // Only the first content part of the reply is read as the JSON text.
        var aiResponse = response.Value.Content[0].Text;
        var usage = response.Value.Usage;

        var cost = CalculateCost(
            usage.InputTokenCount,
            usage.OutputTokenCount,
            Gpt4oInputPer1K,
            Gpt4oOutputPer1K);

        // Token counts are copied into a TokenUsage so ParseEnrichmentResponse can attach them,
        // with the cost, whether parsing succeeds or fails.
        return ParseEnrichmentResponse(aiResponse, new TokenUsage
        {
            InputTokenCount = usage.InputTokenCount,
            OutputTokenCount = usage.OutputTokenCount
        }, cost, EnrichmentStrategy.Standard, new List<string> { _gpt4oDeployment });
    }

    /// <summary>
    /// Premium enrichment: Single-pass with GPT-5 for higher quality
    /// </summary>
    private async Task<EnrichHistoricalEventResult> ExecutePremiumStrategy(
        RailroadHistoricalEvent historicalEvent,
        CancellationToken cancellationToken)
    {
        // Follows the same flow as the standard path but uses the _gpt5Deployment,
        // BuildPremiumSystemPrompt, temperature 0.8, a 3000-token cap and the Gpt5 rates.
        var chatClient = _azureOpenAIClient.GetChatClient(_gpt5Deployment);
        var chatOptions = AzureOpenAIHelper.CreateJsonChatOptions(_gpt5Deployment, temperature: 0.8f, maxOutputTokens: 3000);

        var messages = new List<ChatMessage>
        {
            new SystemChatMessage(BuildPremiumSystemPrompt()),
            new UserChatMessage(BuildUserPrompt(historicalEvent))
        };

        var response = await chatClient.CompleteChatAsync(messages, chatOptions, cancellationToken);
        var aiResponse = response.Value.Content[0].Text;
        var usage = response.Value.Usage;

        // For example, 1200 input and 900 output tokens cost 1.2 × 0.005 + 0.9 × 0.015 = 0.006 +
        // 0.0135 = 0.0195.
        var cost = CalculateCost(
            usage.InputTokenCount,
            usage.OutputTokenCount,
            Gpt5InputPer1K,
            Gpt5OutputPer1K);

        return ParseEnrichmentResponse(aiResponse, new TokenUsage
        {
            InputTokenCount = usage.InputTokenCount,
            OutputTokenCount = usage.OutputTokenCount
        }, cost, EnrichmentStrategy.Premium, new List<string> { _gpt5Deployment });
    }

    /// <summary>
    /// Hybrid Split-Brain: o3 researches first (deep reasoning), then GPT-5 writes (high quality narrative)
    /// </summary>
    private async Task<EnrichHistoricalEventResult> ExecuteHybridStrategy(
        RailroadHistoricalEvent historicalEvent,
        string researchEffort,
        CancellationToken cancellationToken)
    {
        // researchEffort only shapes the research user prompt and this log line; it is never
        // passed to the chat options.
        _logger.LogInformation("Hybrid Phase 1: Research with o3 ({Effort} effort)", researchEffort);

        // ============================================================
        // PHASE 1: RESEARCH WITH o3
        // ============================================================
        var researchClient = _azureOpenAIClient.GetChatClient(_o3Deployment);
        // The research call runs at temperature 0.3 with a 2500-token cap, and its reply must be
        // JSON matching ResearchFindingsResponse.
        var researchOptions = AzureOpenAIHelper.CreateJsonChatOptions(_o3Deployment, temperature: 0.3f, maxOutputTokens: 2500);

        var researchMessages = new List<ChatMessage>
        {
            new SystemChatMessage(BuildResearchSystemPrompt()),
            new UserChatMessage(BuildResearchUserPrompt(historicalEvent, researchEffort))
        };

        // The writing prompt depends on this reply, so the two calls run strictly one after the
        // other.
        var researchResponse = await researchClient.CompleteChatAsync(researchMessages, researchOptions, cancellationToken);
        var researchContent = researchResponse.Value.Content[0].Text;
        var researchUsage = researchResponse.Value.Usage;

        // For example, 2000 input and 1000 output tokens at the O3 rates give 2 × 0.010 + 1 ×
        // 0.040 = 0.06.
        var researchCost = CalculateCost(
            researchUsage.InputTokenCount,
            researchUsage.OutputTokenCount,
            O3InputPer1K,
            O3OutputPer1K);

        // This parse has no local try. Malformed research JSON throws JsonException out to
        // HandleAsync's catch, so the caller gets no token counts or cost for that attempt. A
        // reply that is the JSON literal null yields null findings, and writing then runs without
        // a research section.
        var researchFindings = JsonSerializer.Deserialize<ResearchFindingsResponse>(researchContent, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        // Counts fall back to 0 when the findings or their lists are null.
        _logger.LogInformation(
            "Research phase complete: {FactCount} facts, {FigureCount} figures, Cost=${Cost:F4}",
            researchFindings?.VerifiedFacts?.Count ?? 0,
            researchFindings?.KeyFigures?.Count ?? 0,
            researchCost);

        // ============================================================
        // PHASE 2: NARRATIVE WRITING WITH GPT-5
        // ============================================================
        _logger.LogInformation("Hybrid Phase 2: Narrative writing with GPT-5");

        // The writing call runs at temperature 0.85 with a 3500-token cap, and the findings are
        // rendered into its user prompt by BuildUserPrompt.
        var writingClient = _azureOpenAIClient.GetChatClient(_gpt5Deployment);
        var writingOptions = AzureOpenAIHelper.CreateJsonChatOptions(_gpt5Deployment, temperature: 0.85f, maxOutputTokens: 3500);

        var writingMessages = new List<ChatMessage>
        {
            new SystemChatMessage(BuildHybridNarrativeSystemPrompt()),
            new UserChatMessage(BuildUserPrompt(historicalEvent, researchFindings))
        };

        var writingResponse = await writingClient.CompleteChatAsync(writingMessages, writingOptions, cancellationToken);
        var narrativeContent = writingResponse.Value.Content[0].Text;
        var writingUsage = writingResponse.Value.Usage;

        var writingCost = CalculateCost(
            writingUsage.InputTokenCount,
            writingUsage.OutputTokenCount,
            Gpt5InputPer1K,
            Gpt5OutputPer1K);

        // Cost and token totals add both phases: 0.06 for research plus 0.0195 for writing gives
        // 0.0795. ModelsUsed lists the research deployment before the writing one.
        var totalCost = researchCost + writingCost;
        var totalInput = researchUsage.InputTokenCount + writingUsage.InputTokenCount;
        var totalOutput = researchUsage.OutputTokenCount + writingUsage.OutputTokenCount;

        var result = ParseEnrichmentResponse(narrativeContent, new TokenUsage
        {
            InputTokenCount = totalInput,
            OutputTokenCount = totalOutput
        }, totalCost, EnrichmentStrategy.HybridResearchAndWrite, new List<string> { _o3Deployment, _gpt5Deployment });

        // Attach research findings to result
        if (researchFindings != null)
        {
            // Null lists become empty lists, and ResearchTokens counts only the research call's
            // input plus output. AdditionalInsights feeds the writing prompt but is not copied
            // here, while References and ConfidenceAssessment appear only here. This step runs
            // even when ParseEnrichmentResponse failed, so a failed hybrid result still carries
            // the findings back through HandleAsync.
            result.Research = new ResearchFindings
            {
                VerifiedFacts = researchFindings.VerifiedFacts ?? new List<string>(),
                Timeline = researchFindings.Timeline ?? new List<string>(),
                KeyFigures = researchFindings.KeyFigures ?? new List<string>(),
                TechnicalDetails = researchFindings.TechnicalDetails ?? new List<string>(),
                HistoricalContext = researchFindings.HistoricalContext,
                References = researchFindings.References ?? new List<string>(),
                ConfidenceAssessment = researchFindings.ConfidenceAssessment,
                ResearchTokens = researchUsage.InputTokenCount + researchUsage.OutputTokenCount,
                ResearchCost = researchCost
            };
        }

        return result;
    }

    /// <summary>
    /// The JSON keys named in this prompt must match the JsonPropertyName attributes on
    /// AiEnrichmentResponse. A key renamed on only one side parses as null, or as 0 for the
    /// priority.
    /// </summary>
    private string BuildStandardSystemPrompt()
    {
        return @"You are a knowledgeable railroad historian specializing in North American, European, and global railroad history from the 1800s to present day.

Your task is to enrich historical railroad event records with engaging, educational content.

WRITING STYLE:
- Clear, informative prose suitable for history enthusiasts
- Balance technical accuracy with accessibility
- Include interesting details that bring history to life
- 250-400 words for the detailed description

CONTENT REQUIREMENTS:
1. Expand the brief description into a comprehensive narrative
2. Include historical context (what was happening in the railroad industry at the time)
3. Mention specific details: locomotives, equipment, people involved when known
4. Explain the significance and lasting impact
5. Extract structured metadata accurately

Return JSON with this structure:
{
  ""detailedDescription"": ""Full historical narrative..."",
  ""eventType"": ""Accident|Opening|Closure|Merger|Innovation|Biography|Legislation|Record|Construction|Strike|Other"",
  ""railroadName"": ""Primary railroad company or null"",
  ""location"": ""City, State/Region"",
  ""countryCode"": ""US|CA|GB|DE|FR|JP|CN|AU|Other"",
  ""keywords"": [""keyword1"", ""keyword2"", ...up to 10],
  ""suggestedPriority"": 1-10,
  ""significanceSummary"": ""One compelling sentence explaining why this matters"",
  ""relatedTopics"": [""related event or topic"", ...]
}

PRIORITY SCALE:
10: Transformational (Golden Spike, 50+ death disasters, major legislation)
8-9: Major significance (large mergers, important innovations, notable disasters)
6-7: Noteworthy (station openings, speed records, route completions)
4-5: Interesting (regional developments, minor accidents)
1-3: Minor (routine milestones)";
    }

    /// <summary>
    /// Asks for the same JSON keys as the standard prompt, so one parser handles both. Only the
    /// tone, the length guidance and the keyword limit differ.
    /// </summary>
    private string BuildPremiumSystemPrompt()
    {
        return @"You are a master railroad historian and storyteller, combining scholarly expertise with compelling narrative craft. Your knowledge spans the golden age of steam through modern high-speed rail, encompassing the human stories that brought iron horses to life.

Your mission: Transform brief historical records into vivid, memorable narratives that transport readers to pivotal moments in railroad history.

NARRATIVE EXCELLENCE:
- Open with a hook that captures the moment's drama or significance
- Weave in sensory details: the hiss of steam, the clatter of rail joints, the faces of workers and passengers
- Include the human element: decisions made, lives changed, dreams realized or shattered
- Build to the event's lasting significance with satisfying narrative closure
- 350-500 words that read like the opening of a documentary

STORYTELLING TECHNIQUES:
- Use active voice and vivid verbs
- Include specific details that authenticate the narrative
- Balance individual stories with broader historical currents
- Create a sense of place and time
- End with a resonant observation about legacy or meaning

SCHOLARLY ACCURACY:
- Ground every claim in historical fact
- Note uncertainty where it exists (""reportedly,"" ""according to accounts"")
- Include technical details accurately (locomotive types, engineering specifications)
- Connect to broader railroad and American/world history

Return JSON with this structure:
{
  ""detailedDescription"": ""Masterfully crafted historical narrative..."",
  ""eventType"": ""Accident|Opening|Closure|Merger|Innovation|Biography|Legislation|Record|Construction|Strike|Other"",
  ""railroadName"": ""Primary railroad company or null"",
  ""location"": ""City, State/Region"",
  ""countryCode"": ""US|CA|GB|DE|FR|JP|CN|AU|Other"",
  ""keywords"": [""keyword1"", ""keyword2"", ...up to 12],
  ""suggestedPriority"": 1-10,
  ""significanceSummary"": ""A single evocative sentence that captures the event's place in history"",
  ""relatedTopics"": [""related events, themes, or figures"", ...]
}

Create content worthy of a museum exhibit or documentary script.";
    }

    /// <summary>
    /// The keys listed here must match ResearchFindingsResponse, or the matching findings
    /// deserialize as null.
    /// </summary>
    private string BuildResearchSystemPrompt()
    {
        return @"You are a meticulous railroad history researcher with access to comprehensive historical knowledge. Your role is to conduct thorough research and fact-finding to support narrative writing.

RESEARCH OBJECTIVES:
1. Verify and expand upon the basic event information
2. Discover additional historical facts not mentioned in the source
3. Identify key figures, their roles, and backgrounds
4. Compile technical details (equipment, engineering, logistics)
5. Establish historical context and connections
6. Assess source reliability and note any uncertainties

RESEARCH STANDARDS:
- Distinguish verified facts from reasonable inferences
- Note confidence levels for each finding
- Identify potential areas of historical debate or uncertainty
- Cross-reference related events and developments
- Consider multiple perspectives (workers, management, public, government)

Return JSON with this structure:
{
  ""verifiedFacts"": [""Fact 1 with specific details"", ""Fact 2..."", ...],
  ""timeline"": [""Date: Event"", ...chronological sequence],
  ""keyFigures"": [""Name - Role - Relevant background"", ...],
  ""technicalDetails"": [""Locomotive/equipment specs"", ""Engineering details"", ...],
  ""historicalContext"": ""What was happening in railroading and society at this time..."",
  ""references"": [""Type of source that would document this"", ...],
  ""confidenceAssessment"": ""Overall assessment of research reliability"",
  ""additionalInsights"": [""Interesting angles for narrative development"", ...]
}

Be thorough but honest about limitations. Quality research enables quality storytelling.";
    }

    /// <summary>
    /// Uses the same output keys as the other two narrative prompts, so ParseEnrichmentResponse
    /// handles the hybrid writing reply unchanged.
    /// </summary>
    private string BuildHybridNarrativeSystemPrompt()
    {
        return @"You are an acclaimed railroad history writer, known for narratives that combine rigorous scholarship with literary excellence. You have been provided with detailed research findings to inform your writing.

YOUR CRAFT:
- Transform research into compelling narrative without sacrificing accuracy
- Use the verified facts as your foundation, but bring them to life
- Incorporate key figures as characters in the unfolding story
- Weave technical details naturally into the narrative flow
- Build on the historical context to show how this moment fits the larger tapestry

NARRATIVE MASTERY:
- Open with an arresting image or moment that draws readers in
- Develop the story with rising tension or building significance
- Include the human dimension: motivations, challenges, triumphs, tragedies
- Use sensory language that transports readers to the scene
- Conclude with the event's enduring meaning and legacy
- 400-600 words of museum-quality prose

USING THE RESEARCH:
- The research findings provided are your factual backbone
- Verified facts should be woven seamlessly into narrative
- Key figures become characters with agency and motivation
- Technical details add authenticity when placed naturally
- Historical context enriches the ""why it matters"" dimension

Return JSON with this structure:
{
  ""detailedDescription"": ""Your masterwork narrative, informed by research..."",
  ""eventType"": ""Accident|Opening|Closure|Merger|Innovation|Biography|Legislation|Record|Construction|Strike|Other"",
  ""railroadName"": ""Primary railroad company or null"",
  ""location"": ""City, State/Region"",
  ""countryCode"": ""US|CA|GB|DE|FR|JP|CN|AU|Other"",
  ""keywords"": [""keyword1"", ...up to 15],
  ""suggestedPriority"": 1-10,
  ""significanceSummary"": ""A memorable line worthy of a museum placard"",
  ""relatedTopics"": [""connected events, themes, figures for cross-reference"", ...]
}

This is your opportunity to create content that honors history while captivating modern audiences.";
    }

    /// <summary>
    /// Builds the user prompt for all three narrative calls. Only the hybrid writing phase passes
    /// researchFindings, so the standard and premium prompts never contain a research section.
    /// </summary>
    private string BuildUserPrompt(RailroadHistoricalEvent historicalEvent, ResearchFindingsResponse? researchFindings = null)
    {
        var existingContext = new List<string>();

        // Only non-blank stored fields are listed. When none is set, metadataContext stays empty
        // and no metadata heading appears in the prompt.
        if (!string.IsNullOrWhiteSpace(historicalEvent.EventType))
            existingContext.Add($"Event Type: {historicalEvent.EventType}");

        if (!string.IsNullOrWhiteSpace(historicalEvent.RailroadName))
            existingContext.Add($"Railroad: {historicalEvent.RailroadName}");

        if (!string.IsNullOrWhiteSpace(historicalEvent.Location))
            existingContext.Add($"Location: {historicalEvent.Location}");

        if (!string.IsNullOrWhiteSpace(historicalEvent.Country))
            existingContext.Add($"Country: {historicalEvent.Country}");

        var metadataContext = existingContext.Any()
            ? $"\n\n**Existing metadata:**\n{string.Join("\n", existingContext)}"
            : "";

        var researchContext = "";
        // Each non-empty finding list becomes its own bold-headed section. If every list is empty
        // and HistoricalContext is blank, the whole RESEARCH FINDINGS block is omitted.
        if (researchFindings != null)
        {
            var researchSections = new List<string>();

            if (researchFindings.VerifiedFacts?.Any() == true)
                researchSections.Add($"**Verified Facts:**\n{string.Join("\n- ", researchFindings.VerifiedFacts)}");

            if (researchFindings.Timeline?.Any() == true)
                researchSections.Add($"**Timeline:**\n{string.Join("\n- ", researchFindings.Timeline)}");

            if (researchFindings.KeyFigures?.Any() == true)
                researchSections.Add($"**Key Figures:**\n{string.Join("\n- ", researchFindings.KeyFigures)}");

            if (researchFindings.TechnicalDetails?.Any() == true)
                researchSections.Add($"**Technical Details:**\n{string.Join("\n- ", researchFindings.TechnicalDetails)}");

            if (!string.IsNullOrWhiteSpace(researchFindings.HistoricalContext))
                researchSections.Add($"**Historical Context:**\n{researchFindings.HistoricalContext}");

            if (researchFindings.AdditionalInsights?.Any() == true)
                researchSections.Add($"**Narrative Angles:**\n{string.Join("\n- ", researchFindings.AdditionalInsights)}");

            if (researchSections.Any())
                researchContext = $"\n\n---\n## RESEARCH FINDINGS (use these to inform your narrative)\n\n{string.Join("\n\n", researchSections)}";
        }

        // Dashes in MonthDay become slashes before the year is appended, so MonthDay "07-04" with
        // EventYear 1900 renders as 07/04/1900. The existing-detail block appears only for a
        // non-blank DetailedDescription, as on overwrite runs or for descriptions of 200
        // characters or fewer.
        return $@"Please enrich this historical railroad event:

**Date:** {historicalEvent.MonthDay.Replace("-", "/")}/{historicalEvent.EventYear}
**Title:** {historicalEvent.Title}

**Current Description:**
{historicalEvent.ShortDescription}

{(string.IsNullOrWhiteSpace(historicalEvent.DetailedDescription) ? "" : $"**Existing Detail (enhance):**\n{historicalEvent.DetailedDescription}\n")}
{metadataContext}
{researchContext}

Create an engaging, historically accurate narrative that brings this moment to life.";
    }

    /// <summary>
    /// Builds the research prompt from the date, title and short description only; stored metadata
    /// and DetailedDescription are not included.
    /// </summary>
    private string BuildResearchUserPrompt(RailroadHistoricalEvent historicalEvent, string researchEffort)
    {
        // Matching ignores case, so "HIGH" selects the exhaustive instruction. Any other value,
        // such as "medium", gets the balanced default, while the Research Depth line echoes the
        // value in upper case.
        var depthInstruction = researchEffort.ToLower() switch
        {
            "low" => "Conduct quick research focusing on the most essential facts. 5-8 verified facts is sufficient.",
            "high" => "Conduct exhaustive research. Identify every relevant fact, figure, and connection. Leave no stone unturned. 15-25 findings expected.",
            _ => "Conduct thorough research balancing depth with efficiency. 10-15 key findings with good detail."
        };

        return $@"Research this historical railroad event thoroughly:

**Date:** {historicalEvent.MonthDay.Replace("-", "/")}/{historicalEvent.EventYear}
**Title:** {historicalEvent.Title}

**Source Description:**
{historicalEvent.ShortDescription}

**Research Depth:** {researchEffort.ToUpper()}
{depthInstruction}

Discover facts beyond what's stated. Identify people involved, technical specifics, historical context, and narrative angles that would make this story compelling.";
    }

    /// <summary>
    /// Rates are per 1000 tokens, and dividing by 1000m keeps the arithmetic in decimal rather than
    /// integer. For example, 1500 input and 800 output tokens at 0.0025 and 0.010 give 0.00375 +
    /// 0.008 = 0.01175.
    /// </summary>
    private decimal CalculateCost(int inputTokens, int outputTokens, decimal inputRate, decimal outputRate)
    {
        return (inputTokens / 1000m * inputRate) + (outputTokens / 1000m * outputRate);
    }

    /// <summary>
    /// Turns a narrative reply into a result, setting token counts, cost, strategy and models on
    /// every outcome so spending is reported even when parsing fails.
    /// </summary>
    private EnrichHistoricalEventResult ParseEnrichmentResponse(
        string response,
        TokenUsage usage,
        decimal cost,
        EnrichmentStrategy strategy,
        List<string> modelsUsed)
    {
        try
        {
            // Case-insensitive matching also binds keys that differ only in case. A
            // suggestedPriority that is not a JSON integer, such as 7.5 or "7", throws
            // JsonException and lands in the catch below.
            var aiResponse = JsonSerializer.Deserialize<AiEnrichmentResponse>(response, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // Deserialize returns null here only when the reply is the JSON literal null. Empty or
            // non-JSON text throws instead and is handled by the catch.
            if (aiResponse == null)
            {
                return new EnrichHistoricalEventResult
                {
                    Success = false,
                    ErrorMessage = "Failed to parse AI response",
                    InputTokens = usage.InputTokenCount,
                    OutputTokens = usage.OutputTokenCount,
                    Cost = cost,
                    StrategyUsed = strategy,
                    ModelsUsed = modelsUsed
                };
            }

            // Success here only means the JSON parsed, so fields may still be null. For example, a
            // reply without detailedDescription leaves EnrichedDescription null, and HandleAsync
            // then keeps the stored description. countryCode is copied to Country, and missing
            // lists become empty.
            return new EnrichHistoricalEventResult
            {
                Success = true,
                EnrichedDescription = aiResponse.DetailedDescription,
                EventType = aiResponse.EventType,
                RailroadName = aiResponse.RailroadName,
                Location = aiResponse.Location,
                Country = aiResponse.CountryCode,
                Keywords = aiResponse.Keywords ?? new List<string>(),
                SuggestedPriority = aiResponse.SuggestedPriority,
                SignificanceSummary = aiResponse.SignificanceSummary,
                RelatedTopics = aiResponse.RelatedTopics ?? new List<string>(),
                InputTokens = usage.InputTokenCount,
                OutputTokens = usage.OutputTokenCount,
                Cost = cost,
                StrategyUsed = strategy,
                ModelsUsed = modelsUsed
            };
        }
        catch (JsonException ex)
        {
            // Only JsonException is caught here; any other exception propagates to HandleAsync's
            // catch.
            _logger.LogError(ex, "Failed to parse AI enrichment response");
            return new EnrichHistoricalEventResult
            {
                Success = false,
                ErrorMessage = $"JSON parse error: {ex.Message}",
                InputTokens = usage.InputTokenCount,
                OutputTokens = usage.OutputTokenCount,
                Cost = cost,
                StrategyUsed = strategy,
                ModelsUsed = modelsUsed
            };
        }
    }

    /// <summary>
    /// Carries token counts into ParseEnrichmentResponse; the hybrid path fills it with the sums of
    /// both calls.
    /// </summary>
    private class TokenUsage
    {
        public int InputTokenCount { get; set; }
        public int OutputTokenCount { get; set; }
    }

    /// <summary>
    /// Mirrors the JSON requested by the three narrative prompts. significanceSummary and
    /// relatedTopics reach the returned result, but HandleAsync does not save them to the entity.
    /// </summary>
    private class AiEnrichmentResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("detailedDescription")]
        public string? DetailedDescription { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("eventType")]
        public string? EventType { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("railroadName")]
        public string? RailroadName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("location")]
        public string? Location { get; set; }

        /// <summary>
        /// Bound from countryCode but surfaced as Country on the result and the entity.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("countryCode")]
        public string? CountryCode { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("keywords")]
        public List<string>? Keywords { get; set; }

        /// <summary>
        /// Being a non-nullable int, an absent key reads as 0, which HandleAsync treats as no
        /// priority suggestion.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("suggestedPriority")]
        public int SuggestedPriority { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("significanceSummary")]
        public string? SignificanceSummary { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("relatedTopics")]
        public List<string>? RelatedTopics { get; set; }
    }

    /// <summary>
    /// Mirrors the JSON requested by BuildResearchSystemPrompt. Every list is nullable since the
    /// model may omit keys, and both BuildUserPrompt and the hybrid strategy treat null as empty.
    /// </summary>
    private class ResearchFindingsResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("verifiedFacts")]
        public List<string>? VerifiedFacts { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("timeline")]
        public List<string>? Timeline { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("keyFigures")]
        public List<string>? KeyFigures { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("technicalDetails")]
        public List<string>? TechnicalDetails { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("historicalContext")]
        public string? HistoricalContext { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("references")]
        public List<string>? References { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("confidenceAssessment")]
        public string? ConfidenceAssessment { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("additionalInsights")]
        public List<string>? AdditionalInsights { get; set; }
    }
}
