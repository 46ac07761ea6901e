/*
 * Turns one stored railroad historical event into a public Wire post by asking an Azure OpenAI
 * chat deployment to write it. HandleAsync loads the event, skipping soft-deleted rows, and turns
 * away missing or inactive ones. It then sends a fixed system prompt and an event-specific user
 * prompt in one chat call. From the token usage in the reply it prices the call, adds the Wire,
 * calls RecordUsage on the event and saves once. Every failure, thrown exceptions included, comes
 * back as a result with Success false rather than propagating.
 */
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using Azure.AI.OpenAI;
using OpenAI.Chat;
using ChatMessage = OpenAI.Chat.ChatMessage;
using NorraTia.Domain.Entities;
using NorraTia.Application.Common;

namespace NorraTia.Application.Commands.RailroadHistory;

public class GenerateRailroadHistoryWireCommandHandler : ICommandHandler<GenerateRailroadHistoryWireCommand, GenerateRailroadHistoryWireResult>
{
    private readonly IApplicationDbContext _context;
    private readonly AzureOpenAIClient _azureOpenAIClient;
    private readonly ILogger<GenerateRailroadHistoryWireCommandHandler> _logger;
    /// <summary>
    /// Deployment name used both to get the chat client and to build the completion options;
    /// defaults to "gpt-4o" when the caller passes none.
    /// </summary>
    private readonly string _deploymentName;

    // Cost pricing (per 1K tokens) - GPT-4o pricing
    private static readonly decimal InputTokenCostPer1K = 0.0025m; // $2.50 per 1M tokens
    private static readonly decimal OutputTokenCostPer1K = 0.0100m; // $10.00 per 1M tokens

    public GenerateRailroadHistoryWireCommandHandler(
        IApplicationDbContext context,
        AzureOpenAIClient azureOpenAIClient,
        ILogger<GenerateRailroadHistoryWireCommandHandler> logger,
        string deploymentName = "gpt-4o")
    {
        _context = context;
        _azureOpenAIClient = azureOpenAIClient;
        _logger = logger;
        _deploymentName = deploymentName;
    }

    public async Task<GenerateRailroadHistoryWireResult> HandleAsync(
        GenerateRailroadHistoryWireCommand command,
        CancellationToken cancellationToken = default)
    {
        // Everything is inside the try, so database, network and response errors all become a
        // failed result; a cancelled token's exception is caught here too and is returned as a
        // failure instead of being rethrown.
        try
        {
            // 1. Get the historical event
            var historicalEvent = await _context.RailroadHistoricalEvents
                .FirstOrDefaultAsync(e => e.Id == command.HistoricalEventId && e.DeletedAt == null, cancellationToken);

            // Null covers both an unknown id and a soft-deleted row, because the query above
            // filters on DeletedAt == null.
            if (historicalEvent == null)
            {
                return new GenerateRailroadHistoryWireResult
                {
                    Success = false,
                    ErrorMessage = "Historical event not found"
                };
            }

            // Inactive events are found but refused before any chat call, so no tokens are spent
            // and nothing is saved.
            if (!historicalEvent.IsActive)
            {
                return new GenerateRailroadHistoryWireResult
                {
                    Success = false,
                    ErrorMessage = "Historical event is not active"
                };
            }

            _logger.LogInformation(
                "Generating railroad history wire for event: {Title} ({MonthDay}/{Year})",
                historicalEvent.Title, historicalEvent.MonthDay, historicalEvent.EventYear);

            // 2. Build the prompt
            var systemPrompt = BuildSystemPrompt();
            var userPrompt = BuildUserPrompt(historicalEvent);

            // 3. Get ChatClient for deployment
            var chatClient = _azureOpenAIClient.GetChatClient(_deploymentName);

            // 4. Create completion options
            var options = AzureOpenAIHelper.CreateChatOptions(_deploymentName, temperature: 0.7f, maxTokens: 500);

            // 5. Call Azure OpenAI
            var completion = await chatClient.CompleteChatAsync(
                new List<ChatMessage>
                {
                    new SystemChatMessage(systemPrompt),
                    new UserChatMessage(userPrompt)
                },
                options,
                cancellationToken);

            // Only the text of the first content part is used; if the completion has no content
            // parts, the indexer throws and the catch below turns that into a failed result.
            var response = completion.Value.Content[0].Text;

            // 6. Extract usage from response
            var usage = completion.Value.Usage;

            _logger.LogInformation(
                "GPT-4o generated {OutputTokens} tokens for wire (input: {InputTokens} tokens)",
                usage.OutputTokenCount, usage.InputTokenCount);

            // 7. Calculate costs
            var inputCost = (usage.InputTokenCount / 1000m) * InputTokenCostPer1K;
            // Input and output tokens are priced at separate per-1K rates, with decimal division
            // to avoid float rounding; e.g. 400 input and 300 output tokens give 0.4 × 0.0025 =
            // 0.001 plus 0.3 × 0.0100 = 0.003, so totalCost is 0.004.
            var outputCost = (usage.OutputTokenCount / 1000m) * OutputTokenCostPer1K;
            var totalCost = inputCost + outputCost;

            // 8. Create Wire record
            var wire = Wire.Create(
                command.SystemUserId,
                command.SystemOrganizationId,
                response,
                WireType.RailroadHistory
            );

            // EntityType and EntityId link the wire back to the source event; these and the title
            // are set after Create, which only takes the owner ids, the text and the type.
            wire.Title = $"This Day in Railroad History: {historicalEvent.Title}";
            wire.EntityType = "RailroadHistoricalEvent";
            wire.EntityId = historicalEvent.Id;
            wire.PrivacyLevel = PrivacyLevel.Public; // Always public for system-wide wires

            // 9. Store metadata
            wire.Metadata = JsonSerializer.Serialize(new
            {
                HistoricalEventYear = historicalEvent.EventYear,
                AnniversaryYears = historicalEvent.GetAnniversaryYears(),
                IsMilestone = historicalEvent.IsMilestoneAnniversary(),
                Location = historicalEvent.Location,
                RailroadName = historicalEvent.RailroadName,
                GeneratedAt = DateTime.UtcNow,
                Tokens = new
                {
                    Input = usage.InputTokenCount,
                    Output = usage.OutputTokenCount,
                    Total = usage.TotalTokenCount
                },
                Cost = totalCost
            });

            await _context.Wires.AddAsync(wire, cancellationToken);

            // 10. Record event usage
            historicalEvent.RecordUsage();

            // A single save commits the new wire together with whatever RecordUsage changed on the
            // tracked event; if it throws, the chat call has already been paid for but no wire is
            // stored.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Successfully created railroad history wire {WireId} with cost ${Cost:F6}",
                wire.Id, totalCost);

            // On success the caller gets the raw generated text plus the token counts and the same
            // cost that was written into the wire's metadata.
            return new GenerateRailroadHistoryWireResult
            {
                Success = true,
                GeneratedContent = response,
                WireId = wire.Id,
                InputTokens = usage.InputTokenCount,
                OutputTokens = usage.OutputTokenCount,
                Cost = totalCost
            };
        }
        catch (Exception ex)
        {
            // The full exception goes to the log with the event id; only its message is handed
            // back to the caller.
            _logger.LogError(ex, "Error generating railroad history wire for event {EventId}", command.HistoricalEventId);
            return new GenerateRailroadHistoryWireResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Fixed instructions shared by every event, setting tone, a 200-300 word length, markdown,
    /// hashtags and sparing emoji use.
    /// </summary>
    private string BuildSystemPrompt()
    {
        return @"You are a railroad historian writing engaging social media posts for NorraTia's 'This Day in Railroad History' feature.

Your posts should:
- Be informative and historically accurate
- Use engaging storytelling
- Include specific dates, locations, and key figures
- Highlight lessons learned or lasting impact
- Use railroad terminology appropriately
- Include relevant hashtags
- Be 200-300 words
- Format with markdown for emphasis
- Include emojis sparingly (🚂, 📅, etc.)

Write in a tone that educates while entertaining railroad enthusiasts.";
    }

    /// <summary>
    /// Milestone anniversaries use the event's display text, others a plain "N years ago" line. The
    /// header swaps dashes in MonthDay for slashes, so a MonthDay of 05-10 with EventYear 1869
    /// shows as 05/10/1869, while the opening sentence uses MonthDay unchanged.
    /// </summary>
    private string BuildUserPrompt(RailroadHistoricalEvent historicalEvent)
    {
        var anniversaryInfo = historicalEvent.IsMilestoneAnniversary()
            ? $"Today marks the {historicalEvent.GetAnniversaryDisplayText()}."
            : $"On this day {historicalEvent.GetAnniversaryYears()} years ago...";

        return $@"Write a 'This Day in Railroad History' post for {historicalEvent.MonthDay}, based on this information:

**{historicalEvent.Title} - {historicalEvent.MonthDay.Replace("-", "/")}/{historicalEvent.EventYear}**

{anniversaryInfo}

{historicalEvent.DetailedDescription}

Make this compelling and educational for railroad enthusiasts.";
    }
}
