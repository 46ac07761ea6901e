using OpenAI.Chat;

namespace NorraTia.Application.Common;

/// <summary>
/// Helper class for Azure OpenAI configuration handling reasoning model differences (GPT-5.2, o1, o3)
/// </summary>
public static class AzureOpenAIHelper
{
    /// <summary>
    /// Matching uses Contains as well as StartsWith, so any deployment name holding one of these
    /// strings anywhere, e.g. "my-o1-test" or "prod-gpt-5-chat", is treated as a reasoning model.
    /// </summary>
    private static readonly string[] ReasoningModelPrefixes = { "o1", "o3", "o4", "gpt-5", "codex" };

    /// <summary>
    /// Checks if the deployment name corresponds to a reasoning model (o1, o3, gpt-5.2, etc.)
    /// </summary>
    public static bool IsReasoningModel(string? deploymentName)
    {
        // Null or empty names fall through to the chat-model branch, so temperature and token
        // limits are applied.
        if (string.IsNullOrEmpty(deploymentName)) return false;
        var lowerName = deploymentName.ToLowerInvariant();
        return ReasoningModelPrefixes.Any(prefix => lowerName.StartsWith(prefix) || lowerName.Contains(prefix));
    }

    /// <summary>
    /// Creates ChatCompletionOptions tailored for the specific model type.
    /// 
    /// For reasoning models (GPT-5.2, o1, o3):
    /// - Does NOT set Temperature (uses default=1)
    /// - Does NOT set MaxOutputTokenCount
    /// - Respects ResponseFormat only if provided
    /// 
    /// For chat models (GPT-4, GPT-3.5, etc.):
    /// - Sets Temperature only if specified
    /// - Sets MaxOutputTokenCount as specified
    /// - Respects ResponseFormat only if provided
    /// </summary>
    public static ChatCompletionOptions CreateChatOptions(string? deploymentName, float? temperature = null, int? maxTokens = null, ChatResponseFormat? responseFormat = null)
    {
        var options = new ChatCompletionOptions();

        // For reasoning models the temperature and token arguments are ignored without notice;
        // callers cannot rely on them taking effect.
        if (IsReasoningModel(deploymentName))
        {
            // Reasoning models (GPT-5.2/o1/o3):
            // - Use default Temperature (1) for reasoning-based responses
            // - DO NOT set MaxOutputTokenCount - model uses default
            // - DO NOT set ReasoningEffortLevel - not supported by this model variant
            // - Only set ResponseFormat for structured outputs if needed
            
            if (responseFormat != null)
            {
                options.ResponseFormat = responseFormat;
            }
        }
        else
        {
            // Standard chat models (GPT-4, GPT-3.5, etc.)
            if (temperature.HasValue)
            {
                options.Temperature = temperature.Value;
            }
            
            if (maxTokens.HasValue)
            {
                options.MaxOutputTokenCount = maxTokens.Value;
            }

            if (responseFormat != null)
            {
                options.ResponseFormat = responseFormat;
            }
        }

        return options;
    }

    /// <summary>
    /// Creates ChatCompletionOptions for JSON responses
    /// </summary>
    public static ChatCompletionOptions CreateJsonChatOptions(string? deploymentName, float? temperature = null, int? maxOutputTokens = null)
    {
        // JSON object format is passed for both model kinds, since ResponseFormat is set in either
        // branch.
        return CreateChatOptions(deploymentName, temperature, maxOutputTokens, 
            ChatResponseFormat.CreateJsonObjectFormat());
    }
}
