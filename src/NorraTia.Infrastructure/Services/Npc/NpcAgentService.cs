using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Npc;

/// <summary>
/// NPC Agent Service - LLM integration
/// Currently only Grok (xAI) is supported
/// </summary>
public class NpcAgentService : INpcAgentService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<NpcAgentService> _logger;
    private readonly NpcPromptBuilder _promptBuilder;

    // Model configurations
    private static readonly Dictionary<NpcModelTier, ModelConfig> ModelConfigs = new()
    {
        [NpcModelTier.Fast] = new ModelConfig
        {
            Provider = "grok",
            Model = "grok-3-mini",
            InputCostPer1k = 0.0001m,
            OutputCostPer1k = 0.0004m,
            CreditsPerRequest = 5,
            MaxTokens = 500
        },
        [NpcModelTier.Standard] = new ModelConfig
        {
            Provider = "grok",
            Model = "grok-4-1-fast",
            InputCostPer1k = 0.001m,
            OutputCostPer1k = 0.004m,
            CreditsPerRequest = 15,
            MaxTokens = 1000
        },
        [NpcModelTier.Premium] = new ModelConfig
        {
            Provider = "grok",
            Model = "grok-4-1",
            InputCostPer1k = 0.003m,
            OutputCostPer1k = 0.012m,
            CreditsPerRequest = 30,
            MaxTokens = 2000
        }
    };

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    // Grok/xAI API
    private const string GrokApiUrl = "https://api.x.ai/v1/chat/completions";
    private readonly string _grokApiKey;

    // Azure OpenAI
    private readonly string _azureOpenAiEndpoint;
    private readonly string _azureOpenAiKey;

    private readonly bool _isEnabled;

    public NpcAgentService(
        HttpClient httpClient,
        IConfiguration configuration,
        ILogger<NpcAgentService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        _promptBuilder = new NpcPromptBuilder();

        _grokApiKey = configuration["Grok:ApiKey"] ?? string.Empty;
        _azureOpenAiEndpoint = configuration["AzureOpenAI:Endpoint"] ?? string.Empty;
        _azureOpenAiKey = configuration["AzureOpenAI:ApiKey"] ?? string.Empty;

        _isEnabled = !string.IsNullOrEmpty(_grokApiKey);

        if (!_isEnabled)
        {
            _logger.LogWarning("NPC Agent Service disabled - no API keys configured");
        }
    }

    /// <summary>
    /// Send a message to an NPC and get their response
    /// </summary>
    public async Task<NpcResponseResult> SendMessageAsync(
        NpcPersona npc,
        NpcSessionConversation conversation,
        string playerMessage,
        NpcContext context,
        CancellationToken cancellationToken = default)
    {
        if (!_isEnabled)
        {
            return NpcResponseResult.Error("NPC Agent Service not configured");
        }

        var stopwatch = Stopwatch.StartNew();

        try
        {
            var config = ModelConfigs[npc.ModelTier];

            // Build prompts
            var systemPrompt = _promptBuilder.BuildSystemPrompt(npc, context);
            var contextPrompt = _promptBuilder.BuildContextPrompt(context);

            // Build messages
            var messages = new List<object>
            {
                new { role = "system", content = systemPrompt },
                new { role = "system", content = contextPrompt }
            };

            // Earlier turns of this conversation, oldest first, so the NPC remembers them
            foreach (var turn in conversation.Messages.OrderBy(m => m.CreatedAt))
                messages.Add(new { role = turn.IsPlayerMessage ? "user" : "assistant", content = turn.Content });

            messages.Add(new { role = "user", content = playerMessage });

            // Call the appropriate LLM
            var (response, inputTokens, outputTokens) = await CallModelAsync(
                config, messages, cancellationToken);

            stopwatch.Stop();

            // Calculate cost
            var cost = CalculateCost(config, inputTokens, outputTokens);
            var credits = CalculateCredits(npc.ModelTier, inputTokens, outputTokens);

            _logger.LogInformation(
                "NPC {NpcName} ({Role}) responded in {ResponseTime}ms using {Model}. " +
                "Tokens: {InputTokens}/{OutputTokens}, Cost: ${Cost:F6}",
                npc.Name, npc.Role, stopwatch.ElapsedMilliseconds, config.Model, inputTokens, outputTokens, cost);

            return new NpcResponseResult
            {
                Success = true,
                Response = response,
                ModelUsed = config.Model,
                InputTokens = inputTokens,
                OutputTokens = outputTokens,
                EstimatedCostUsd = cost,
                CreditsCharged = credits,
                ResponseTimeMs = (int)stopwatch.ElapsedMilliseconds,
                Sentiment = DetectSentiment(response),
                TriggeredActions = ExtractActions(response)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting NPC response for {NpcName}", npc.Name);
            return NpcResponseResult.Error($"Failed to get NPC response: {ex.Message}");
        }
    }

    /// <summary>
    /// Generate a handoff briefing when resuming an NPC
    /// </summary>
    public async Task<NpcResponseResult> GetHandoffBriefingAsync(
        NpcPersona npc,
        NpcSessionAssignment assignment,
        NpcContext context,
        CancellationToken cancellationToken = default)
    {
        if (!_isEnabled)
        {
            return NpcResponseResult.Error("NPC Agent Service not configured");
        }

        var stopwatch = Stopwatch.StartNew();

        try
        {
            var config = ModelConfigs[npc.ModelTier];

            // Build system prompt
            var systemPrompt = _promptBuilder.BuildSystemPrompt(npc, context);
            var contextPrompt = _promptBuilder.BuildContextPrompt(context);
            var briefingPrompt = _promptBuilder.BuildHandoffBriefingPrompt(npc, assignment, context);

            var messages = new List<object>
            {
                new { role = "system", content = systemPrompt },
                new { role = "system", content = contextPrompt },
                new { role = "user", content = briefingPrompt }
            };

            var (response, inputTokens, outputTokens) = await CallModelAsync(
                config, messages, cancellationToken);

            stopwatch.Stop();

            return new NpcResponseResult
            {
                Success = true,
                Response = response,
                ModelUsed = config.Model,
                InputTokens = inputTokens,
                OutputTokens = outputTokens,
                EstimatedCostUsd = CalculateCost(config, inputTokens, outputTokens),
                CreditsCharged = CalculateCredits(npc.ModelTier, inputTokens, outputTokens),
                ResponseTimeMs = (int)stopwatch.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting handoff briefing from {NpcName}", npc.Name);
            return NpcResponseResult.Error($"Failed to get briefing: {ex.Message}");
        }
    }

    /// <summary>
    /// Get an autonomous decision from the NPC
    /// </summary>
    public async Task<NpcDecisionResult> MakeDecisionAsync(
        NpcPersona npc,
        NpcSessionAssignment assignment,
        NpcContext context,
        CancellationToken cancellationToken = default)
    {
        if (!_isEnabled)
        {
            return NpcDecisionResult.Error("NPC Agent Service not configured");
        }

        var stopwatch = Stopwatch.StartNew();

        try
        {
            var config = ModelConfigs[npc.ModelTier];

            var systemPrompt = _promptBuilder.BuildSystemPrompt(npc, context);
            var contextPrompt = _promptBuilder.BuildContextPrompt(context);
            var decisionPrompt = _promptBuilder.BuildDecisionPrompt(npc, assignment, context);

            var messages = new List<object>
            {
                new { role = "system", content = systemPrompt },
                new { role = "system", content = contextPrompt },
                new { role = "user", content = decisionPrompt }
            };

            var (response, inputTokens, outputTokens) = await CallModelAsync(
                config, messages, cancellationToken);

            stopwatch.Stop();

            // Parse the decision
            var decision = ParseDecisionResponse(response);

            return new NpcDecisionResult
            {
                Success = true,
                Decision = decision.Decision,
                Reasoning = decision.Reasoning,
                Actions = decision.Actions,
                Priority = decision.Priority,
                RequiresConfirmation = decision.RequiresConfirmation,
                ModelUsed = config.Model,
                InputTokens = inputTokens,
                OutputTokens = outputTokens,
                EstimatedCostUsd = CalculateCost(config, inputTokens, outputTokens),
                CreditsCharged = CalculateCredits(npc.ModelTier, inputTokens, outputTokens),
                ResponseTimeMs = (int)stopwatch.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error making decision for NPC {NpcName}", npc.Name);
            return NpcDecisionResult.Error($"Failed to make decision: {ex.Message}");
        }
    }

    /// <summary>
    /// Generate handoff summary when pausing an NPC session
    /// </summary>
    public async Task<string> GenerateHandoffSummaryAsync(
        NpcPersona npc,
        NpcSessionAssignment assignment,
        NpcContext context,
        CancellationToken cancellationToken = default)
    {
        if (!_isEnabled)
        {
            return "{}";
        }

        try
        {
            // Use fast model for summary
            var config = ModelConfigs[NpcModelTier.Fast];

            var messages = new List<object>
            {
                new { role = "system", content = "Generate a JSON handoff context for an NPC to resume this position." },
                new { role = "user", content = $"Current situation:\n{_promptBuilder.BuildContextPrompt(context)}\n\nGenerate a concise JSON handoff context." }
            };

            var (response, _, _) = await CallModelAsync(config, messages, cancellationToken);

            // Extract JSON from response
            return ExtractJsonFromResponse(response) ?? "{}";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating handoff summary");
            return "{}";
        }
    }

    /// <summary>
    /// Get the model to use for an NPC based on their tier
    /// </summary>
    public string GetModelForTier(NpcModelTier tier)
    {
        return ModelConfigs.TryGetValue(tier, out var config)
            ? config.Model
            : "grok-3-mini";
    }

    /// <summary>
    /// Estimate tokens for a message
    /// </summary>
    public int EstimateTokens(string message)
    {
        // Rough estimate: ~4 characters per token
        return (int)(message.Length / 4.0);
    }

    /// <summary>
    /// Calculate credits cost for an interaction
    /// </summary>
    public int CalculateCredits(NpcModelTier tier, int inputTokens, int outputTokens)
    {
        var config = ModelConfigs[tier];
        var totalTokens = inputTokens + outputTokens;

        // Base credits + token overage charge
        var baseCredits = config.CreditsPerRequest;
        var tokenCredits = (int)(totalTokens / 1000.0 * baseCredits);

        return Math.Max(baseCredits, tokenCredits);
    }

    #region Private Methods

    private async Task<(string response, int inputTokens, int outputTokens)> CallModelAsync(
        ModelConfig config,
        List<object> messages,
        CancellationToken cancellationToken)
    {
        if (config.Provider == "grok")
        {
            return await CallGrokAsync(config, messages, cancellationToken);
        }

        _logger.LogWarning("AI provider {Provider} is not configured. Only Grok is currently available", config.Provider);
        return ($"AI provider {config.Provider} is not available. Only Grok is currently supported.", 0, 0);
    }

    private async Task<(string response, int inputTokens, int outputTokens)> CallGrokAsync(
        ModelConfig config,
        List<object> messages,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, GrokApiUrl);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _grokApiKey);

        var body = new
        {
            model = config.Model,
            messages,
            max_tokens = config.MaxTokens,
            temperature = 0.7
        };

        request.Content = JsonContent.Create(body, options: JsonOptions);

        var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<GrokResponse>(JsonOptions, cancellationToken);

        if (result?.Choices == null || result.Choices.Count == 0)
        {
            throw new InvalidOperationException("No response from Grok API");
        }

        var content = result.Choices[0].Message?.Content ?? string.Empty;
        var inputTokens = result.Usage?.PromptTokens ?? EstimateTokens(string.Join(" ", messages));
        var outputTokens = result.Usage?.CompletionTokens ?? EstimateTokens(content);

        return (content, inputTokens, outputTokens);
    }

    private static decimal CalculateCost(ModelConfig config, int inputTokens, int outputTokens)
    {
        var inputCost = inputTokens / 1000m * config.InputCostPer1k;
        var outputCost = outputTokens / 1000m * config.OutputCostPer1k;
        return inputCost + outputCost;
    }

    private static string DetectSentiment(string response)
    {
        var lower = response.ToLowerInvariant();

        if (lower.Contains("sorry") || lower.Contains("apologize"))
            return "apologetic";
        if (lower.Contains("great") || lower.Contains("excellent"))
            return "positive";
        if (lower.Contains("problem") || lower.Contains("issue") || lower.Contains("concern"))
            return "concerned";
        if (lower.Contains("urgent") || lower.Contains("immediately"))
            return "urgent";

        return "neutral";
    }

    private static string? ExtractActions(string response)
    {
        // Look for JSON action blocks in response
        var jsonStart = response.IndexOf("{\"actions\"", StringComparison.OrdinalIgnoreCase);
        if (jsonStart < 0)
        {
            jsonStart = response.IndexOf("```json", StringComparison.OrdinalIgnoreCase);
            if (jsonStart >= 0)
            {
                jsonStart = response.IndexOf('{', jsonStart);
            }
        }

        if (jsonStart < 0) return null;

        var jsonEnd = response.LastIndexOf('}');
        if (jsonEnd <= jsonStart) return null;

        var jsonContent = response.Substring(jsonStart, jsonEnd - jsonStart + 1);

        // Validate it's proper JSON
        try
        {
            JsonDocument.Parse(jsonContent);
            return jsonContent;
        }
        catch
        {
            return null;
        }
    }

    private static string? ExtractJsonFromResponse(string response)
    {
        var jsonStart = response.IndexOf('{');
        if (jsonStart < 0) return null;

        var jsonEnd = response.LastIndexOf('}');
        if (jsonEnd <= jsonStart) return null;

        var jsonContent = response.Substring(jsonStart, jsonEnd - jsonStart + 1);

        try
        {
            JsonDocument.Parse(jsonContent);
            return jsonContent;
        }
        catch
        {
            return null;
        }
    }

    private static DecisionParsed ParseDecisionResponse(string response)
    {
        // Try to parse structured JSON response
        var json = ExtractJsonFromResponse(response);
        if (json == null)
        {
            return new DecisionParsed
            {
                Decision = response,
                Priority = 3,
                RequiresConfirmation = false
            };
        }

        try
        {
            var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            return new DecisionParsed
            {
                Decision = root.TryGetProperty("decision", out var d) ? d.GetString() ?? "" : response,
                Reasoning = root.TryGetProperty("reasoning", out var r) ? r.GetString() : null,
                Actions = root.TryGetProperty("actions", out var a) ? a.GetRawText() : null,
                Priority = root.TryGetProperty("priority", out var p) ? p.GetInt32() : 3,
                RequiresConfirmation = root.TryGetProperty("requiresConfirmation", out var rc) && rc.GetBoolean()
            };
        }
        catch
        {
            return new DecisionParsed
            {
                Decision = response,
                Priority = 3
            };
        }
    }

    #endregion

    #region Nested Types

    private record ModelConfig
    {
        public required string Provider { get; init; }
        public required string Model { get; init; }
        public decimal InputCostPer1k { get; init; }
        public decimal OutputCostPer1k { get; init; }
        public int CreditsPerRequest { get; init; }
        public int MaxTokens { get; init; }
    }

    private record DecisionParsed
    {
        public string Decision { get; init; } = "";
        public string? Reasoning { get; init; }
        public string? Actions { get; init; }
        public int Priority { get; init; } = 3;
        public bool RequiresConfirmation { get; init; }
    }

    // Grok/xAI API Response Models (OpenAI-compatible)
    private record GrokResponse
    {
        public List<GrokChoice>? Choices { get; init; }
        public GrokUsage? Usage { get; init; }
    }

    private record GrokChoice
    {
        public GrokMessage? Message { get; init; }
    }

    private record GrokMessage
    {
        public string? Content { get; init; }
    }

    private record GrokUsage
    {
        [JsonPropertyName("prompt_tokens")]
        public int PromptTokens { get; init; }

        [JsonPropertyName("completion_tokens")]
        public int CompletionTokens { get; init; }
    }

    #endregion
}
