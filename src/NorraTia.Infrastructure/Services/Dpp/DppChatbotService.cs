/*
 * Manages each organization's chatbot settings and the auto-reply state of each inbox conversation
 * through the tenant EF Core context, and decides how to answer an inbound message.
 * ProcessInboundMessageAsync loads the active chatbot conversation with its config and applies
 * checks in a fixed order: the enabled flag, the off-hours reply, the auto-reply cap and the
 * handoff keywords. Only when all of them pass does it call the Azure OpenAI chat-completions
 * endpoint and record the tokens and cost. Generation falls back to canned keyword-matched replies
 * when the endpoint is unconfigured, returns an error status or throws. The other methods edit and
 * toggle the config, start and hand off conversations, record feedback and aggregate stats, and
 * each one that changes entities ends with SaveChangesAsync.
 */
using NorraTia.Application.DTOs.Dpp;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using System.Net.Http.Json;
using System.Text.Json;

namespace NorraTia.Infrastructure.Services.Dpp;

/// <summary>
/// AI-powered chatbot service for DPP.
/// Uses Azure OpenAI GPT-4o for natural language understanding and response generation.
/// </summary>
public class DppChatbotService : IDppChatbotService
{
    private readonly TenantDbContext _context;
    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DppChatbotService> _logger;

    /// <summary>
    /// One generator per service instance, used only to pick the reply delay between the configured
    /// minimum and maximum.
    /// </summary>
    private readonly Random _random = new();

    public DppChatbotService(
        TenantDbContext context,
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        ILogger<DppChatbotService> logger)
    {
        _context = context;
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<DppChatbotConfig?> GetConfigAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        // Returns the first config matching the organization, or null, and the caller decides what
        // null means: CreateOrUpdateConfigAsync creates one, Enable/Disable do nothing and
        // GetStatsAsync returns empty stats.
        return await _context.DppChatbotConfigs
            .FirstOrDefaultAsync(c => c.OrganizationId == organizationId, cancellationToken);
    }

    public async Task<DppChatbotConfig> CreateOrUpdateConfigAsync(
        Guid organizationId,
        ChatbotConfigUpdate config,
        CancellationToken cancellationToken = default)
    {
        // Upsert: a missing config is created and added to the context, and from then on both
        // paths apply the same setters before a single save.
        var existing = await GetConfigAsync(organizationId, cancellationToken);

        if (existing is null)
        {
            existing = DppChatbotConfig.Create(organizationId);
            _context.DppChatbotConfigs.Add(existing);
        }

        existing.SetPlatforms(config.Platforms);
        existing.SetMessages(config.WelcomeMessage, config.OffHoursMessage);
        // Null context and keywords become empty strings and a null tone becomes "professional",
        // so these setters always receive non-null text.
        existing.SetBusinessContext(config.BusinessContext ?? string.Empty, config.ResponseTone ?? "professional");
        existing.SetHandoffKeywords(config.HandoffKeywords ?? string.Empty);
        existing.SetLimits(config.MaxAutoReplies, config.DelaySecondsMin, config.DelaySecondsMax);
        existing.SetOffHoursEnabled(config.OffHoursEnabled);

        // Business hours change only when both start and end are supplied. If either is missing,
        // the stored hours stay as they were, and timezone and days are not touched either.
        if (config.BusinessHoursStart.HasValue && config.BusinessHoursEnd.HasValue)
        {
            existing.SetBusinessHours(
                config.BusinessHoursStart.Value,
                config.BusinessHoursEnd.Value,
                config.BusinessTimezone ?? "UTC",
                config.BusinessDays ?? "1,2,3,4,5");
        }

        await _context.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Updated chatbot config for org {OrgId}", organizationId);

        return existing;
    }

    public async Task EnableChatbotAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        var config = await GetConfigAsync(organizationId, cancellationToken);
        // A missing config makes enabling and disabling a silent no-op instead of an error.
        if (config is not null)
        {
            config.Enable();
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task DisableChatbotAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        var config = await GetConfigAsync(organizationId, cancellationToken);
        if (config is not null)
        {
            config.Disable();
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task<ChatbotResponse?> ProcessInboundMessageAsync(
        Guid conversationId,
        string message,
        CancellationToken cancellationToken = default)
    {
        // The parameter is the inbox conversation id, not the chatbot conversation id. Only a
        // conversation in Active status qualifies, so handed-off or completed ones yield null and
        // the bot stays silent.
        var chatbotConvo = await _context.DppChatbotConversations
            .Include(c => c.ChatbotConfig)
            .Include(c => c.InboxConversation)
            .FirstOrDefaultAsync(c => c.InboxConversationId == conversationId && c.Status == DppChatbotStatus.Active, cancellationToken);

        if (chatbotConvo is null)
        {
            return null;
        }

        var config = chatbotConvo.ChatbotConfig;

        if (!config.IsEnabled)
        {
            return null;
        }

        // The off-hours reply is checked before the auto-reply cap and keywords, and it is not
        // recorded through RecordAutoReply. Off-hours answers therefore never count toward
        // MaxAutoReplies and never trigger a handoff.
        if (!config.IsWithinBusinessHours(DateTime.UtcNow) && config.OffHoursEnabled)
        {
            return new ChatbotResponse
            {
                ShouldRespond = true,
                ResponseContent = config.OffHoursMessage ?? "Thanks for your message! We're currently away but will respond as soon as possible.",
                ShouldHandOff = false,
                DelaySeconds = _random.Next(config.DelaySecondsMin, config.DelaySecondsMax + 1)
            };
        }

        // Handoff here only returns a signal. Conversation status is not changed and nothing is
        // saved; HandOffConversationAsync performs the actual handoff.
        if (chatbotConvo.ShouldHandOff(config.MaxAutoReplies))
        {
            return new ChatbotResponse
            {
                ShouldRespond = false,
                ShouldHandOff = true,
                HandoffReason = "Maximum auto-replies reached"
            };
        }

        if (ShouldHandoffFromKeywords(message, config.HandoffKeywords))
        {
            return new ChatbotResponse
            {
                ShouldRespond = false,
                ShouldHandOff = true,
                HandoffReason = "Handoff keyword detected"
            };
        }

        var (response, tokensUsed) = await GenerateAIResponseAsync(
            message,
            config,
            chatbotConvo,
            cancellationToken);

        // Cost is a flat rate per token, for example 500 tokens × 0.00001 = 0.005. It is also
        // applied to the estimated counts from fallback replies.
        var cost = tokensUsed * 0.00001m;
        chatbotConvo.RecordAutoReply(tokensUsed, cost);
        await _context.SaveChangesAsync(cancellationToken);

        return new ChatbotResponse
        {
            ShouldRespond = true,
            ResponseContent = response,
            ShouldHandOff = false,
            TokensUsed = tokensUsed,
            EstimatedCost = cost,
            DelaySeconds = _random.Next(config.DelaySecondsMin, config.DelaySecondsMax + 1)
        };
    }

    public async Task<DppChatbotConversation> StartChatbotConversationAsync(
        Guid inboxConversationId,
        Guid chatbotConfigId,
        CancellationToken cancellationToken = default)
    {
        // Calling this again for the same inbox conversation while one is active returns that
        // conversation unchanged, even if a different chatbotConfigId is passed.
        var existing = await _context.DppChatbotConversations
            .FirstOrDefaultAsync(c => c.InboxConversationId == inboxConversationId && c.Status == DppChatbotStatus.Active, cancellationToken);

        if (existing is not null)
        {
            return existing;
        }

        var conversation = DppChatbotConversation.Create(inboxConversationId, chatbotConfigId);
        _context.DppChatbotConversations.Add(conversation);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Started chatbot conversation for inbox {InboxId}", inboxConversationId);

        return conversation;
    }

    public async Task HandOffConversationAsync(
        Guid chatbotConversationId,
        Guid userId,
        string reason,
        CancellationToken cancellationToken = default)
    {
        // The config is loaded in the same query because RecordConversation is called on it below.
        var conversation = await _context.DppChatbotConversations
            .Include(c => c.ChatbotConfig)
            .FirstOrDefaultAsync(c => c.Id == chatbotConversationId, cancellationToken)
            ?? throw new InvalidOperationException($"Chatbot conversation {chatbotConversationId} not found");

        conversation.HandOff(userId, reason);
        conversation.ChatbotConfig.RecordConversation(handedOff: true);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Handed off chatbot conversation {Id} to user {UserId}: {Reason}",
            chatbotConversationId, userId, reason);
    }

    public async Task<ChatbotStats> GetStatsAsync(
        Guid organizationId,
        DateTime? since = null,
        CancellationToken cancellationToken = default)
    {
        var config = await GetConfigAsync(organizationId, cancellationToken);
        if (config is null)
        {
            return new ChatbotStats();
        }

        // With no start date the window is the last 30 days. Matching conversations are loaded
        // into memory and every figure is computed there.
        var sinceDate = since ?? DateTime.UtcNow.AddDays(-30);
        var conversations = await _context.DppChatbotConversations
            .Where(c => c.ChatbotConfigId == config.Id && c.StartedAt >= sinceDate)
            .ToListAsync(cancellationToken);

        return new ChatbotStats
        {
            TotalConversations = conversations.Count,
            ActiveConversations = conversations.Count(c => c.Status == DppChatbotStatus.Active),
            CompletedConversations = conversations.Count(c => c.Status == DppChatbotStatus.Completed),
            HandedOffConversations = conversations.Count(c => c.Status == DppChatbotStatus.HandedOff),
            HandoffRate = conversations.Any() ? (decimal)conversations.Count(c => c.Status == DppChatbotStatus.HandedOff) / conversations.Count : 0,
            TotalMessages = conversations.Sum(c => c.AutoReplyCount),
            AvgResponseTimeSeconds = config.AvgResponseTime ?? 0,
            AvgSatisfactionScore = (decimal)conversations.Where(c => c.CustomerSatisfaction.HasValue).Select(c => c.CustomerSatisfaction!.Value).DefaultIfEmpty().Average(),
            TotalTokensUsed = conversations.Sum(c => c.TotalTokensUsed),
            TotalCost = conversations.Sum(c => c.EstimatedCost)
        };
    }

    public async Task RecordFeedbackAsync(
        Guid chatbotConversationId,
        int satisfaction,
        string? comment = null,
        CancellationToken cancellationToken = default)
    {
        // FindAsync looks up by primary key and returns an already tracked entity without querying
        // the database.
        var conversation = await _context.DppChatbotConversations
            .FindAsync(new object[] { chatbotConversationId }, cancellationToken);

        if (conversation is null)
        {
            throw new InvalidOperationException($"Chatbot conversation {chatbotConversationId} not found");
        }

        conversation.SetFeedback(satisfaction, comment);
        await _context.SaveChangesAsync(cancellationToken);
    }

    private static bool ShouldHandoffFromKeywords(string message, string? handoffKeywords)
    {
        if (string.IsNullOrEmpty(handoffKeywords))
        {
            return false;
        }

        var keywords = handoffKeywords.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var lowerMessage = message.ToLowerInvariant();

        return keywords.Any(k => lowerMessage.Contains(k.ToLowerInvariant()));
    }

    private async Task<(string response, int tokensUsed)> GenerateAIResponseAsync(
        string message,
        DppChatbotConfig config,
        DppChatbotConversation conversation,
        CancellationToken cancellationToken)
    {
        // Every failure path returns a fallback reply with a token estimate of twice the message's
        // estimate, so callers always get text. Because the catch takes any exception, a cancelled
        // request also ends in the fallback.
        try
        {
            var endpoint = _configuration["AzureOpenAI:Endpoint"];
            var apiKey = _configuration["AzureOpenAI:ApiKey"];
            // Endpoint and key are required, while the deployment name falls back to a default.
            var deploymentName = _configuration["AzureOpenAI:GptDeployment"] ?? "gpt-4o";

            if (string.IsNullOrEmpty(endpoint) || string.IsNullOrEmpty(apiKey))
            {
                _logger.LogWarning("Azure OpenAI not configured, using fallback response");
                return (GenerateFallbackResponse(message), EstimateTokens(message) * 2);
            }

            var systemPrompt = BuildSystemPrompt(config);
            var conversationHistory = await GetConversationHistoryAsync(conversation.InboxConversationId, cancellationToken);

            var httpClient = _httpClientFactory.CreateClient("AzureOpenAI");

            // The named client's default headers are cleared before the key is set, so the request
            // carries exactly one api-key header.
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.Add("api-key", apiKey);

            // The list is typed as object, so System.Text.Json serializes each element by its
            // runtime anonymous type and emits role/content pairs.
            var messages = new List<object>
            {
                new { role = "system", content = systemPrompt }
            };

            // The full inbox history is loaded in chronological order, and only its last 10
            // messages are sent after the system prompt. The current message is then appended as
            // the final user turn.
            foreach (var msg in conversationHistory.TakeLast(10))
            {
                messages.Add(new
                {
                    role = msg.IsFromCustomer ? "user" : "assistant",
                    content = msg.Content
                });
            }

            messages.Add(new { role = "user", content = message });

            var requestBody = new
            {
                messages,
                max_tokens = 500,
                temperature = 0.7
            };

            var content = new StringContent(
                JsonSerializer.Serialize(requestBody),
                System.Text.Encoding.UTF8,
                "application/json");

            var response = await httpClient.PostAsync(
                $"{endpoint}/openai/deployments/{deploymentName}/chat/completions?api-version=2024-02-01",
                content,
                cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogError("Azure OpenAI error: {Status} - {Content}", response.StatusCode, errorContent);
                return (GenerateFallbackResponse(message), EstimateTokens(message) * 2);
            }

            var result = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
            // Only the first choice is read, and a null content becomes an empty reply.
            var aiResponse = result.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
            // The service-reported total_tokens is preferred. Without a usage block, the count is
            // the estimate for the message plus the estimate for the reply.
            var tokensUsed = result.TryGetProperty("usage", out var usage) && usage.TryGetProperty("total_tokens", out var tokens)
                ? tokens.GetInt32()
                : EstimateTokens(message) + EstimateTokens(aiResponse);

            _logger.LogDebug("Generated chatbot response using {Tokens} tokens", tokensUsed);

            return (aiResponse, tokensUsed);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating AI response, using fallback");
            return (GenerateFallbackResponse(message), EstimateTokens(message) * 2);
        }
    }

    private static string BuildSystemPrompt(DppChatbotConfig config)
    {
        // These null defaults differ from the ones CreateOrUpdateConfigAsync stores, because they
        // only cover configs saved without tone or context.
        var tone = config.ResponseTone ?? "friendly and professional";
        var context = config.BusinessContext ?? "a business";

        // Raw string literal: indentation up to the closing quotes' column is removed, so the
        // prompt lines start flush left.
        return $"""
            You are a helpful customer service chatbot for {context}.
            
            Your communication style should be {tone}.
            
            Guidelines:
            - Be concise and helpful
            - If you don't know something specific, politely offer to connect the customer with a human agent
            - Don't make up information about products, pricing, or policies
            - If asked about pricing, hours, or specific business details, provide general helpful responses and offer to connect with a team member for specifics
            - Keep responses under 200 words
            - Be empathetic and understanding
            - Always maintain a positive, helpful tone
            
            If the customer seems frustrated or asks to speak to a human, acknowledge their request and let them know you'll connect them with a team member.
            """;
    }

    private async Task<List<ConversationMessage>> GetConversationHistoryAsync(
        Guid inboxConversationId,
        CancellationToken cancellationToken)
    {
        // Inbound messages map to the user role and all other directions to assistant. Ordering by
        // SentAt keeps the turn order the endpoint sees.
        return await _context.DppInboxMessages
            .Where(m => m.ConversationId == inboxConversationId)
            .OrderBy(m => m.SentAt)
            .Select(m => new ConversationMessage
            {
                Content = m.Content,
                IsFromCustomer = m.Direction == DppMessageDirection.Inbound
            })
            .ToListAsync(cancellationToken);
    }

    private static string GenerateFallbackResponse(string message)
    {
        // The checks run in order and the first match wins. "Thanks for the help" gets the help
        // reply because help is tested before thank, and "when" or "open" anywhere in the text
        // selects the hours reply.
        var lowerMessage = message.ToLowerInvariant();

        if (lowerMessage.Contains("price") || lowerMessage.Contains("cost") || lowerMessage.Contains("how much"))
        {
            return "Thanks for your interest in our pricing! I'd be happy to have one of our team members reach out with detailed pricing information. Could you share your email address?";
        }

        if (lowerMessage.Contains("hours") || lowerMessage.Contains("open") || lowerMessage.Contains("when"))
        {
            return "Our team is available Monday through Friday, 9 AM to 5 PM. How can we help you today?";
        }

        if (lowerMessage.Contains("help") || lowerMessage.Contains("support"))
        {
            return "I'm here to help! Could you tell me more about what you need assistance with?";
        }

        if (lowerMessage.Contains("thank"))
        {
            return "You're welcome! Is there anything else I can help you with?";
        }

        return "Thanks for reaching out! I'm here to help. Could you tell me more about what you're looking for?";
    }

    private static int EstimateTokens(string text)
    {
        // A rough four-characters-per-token estimate rounded up: a 10-character message gives
        // ceil(2.5) = 3, and an empty string gives 0.
        return (int)Math.Ceiling(text.Length / 4.0);
    }

    /// <summary>
    /// A lightweight projection of an inbox message that carries only the text and which side sent
    /// it, used to build chat history.
    /// </summary>
    private class ConversationMessage
    {
        public string Content { get; init; } = "";
        public bool IsFromCustomer { get; init; }
    }
}
