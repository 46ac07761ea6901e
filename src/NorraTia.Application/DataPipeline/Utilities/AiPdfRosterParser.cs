/*
 * Uses an Azure OpenAI chat deployment to turn raw roster text into structured equipment entries.
 * The system prompt asks for one JSON object whose "entries" array holds one item per piece of
 * equipment. The reply's first content part is parsed, and the array is bound onto AiRosterEntry
 * records. A reply without that array yields an empty list instead of an error.
 */
using System.Text.Json;
using Azure.AI.OpenAI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using OpenAI.Chat;

namespace NorraTia.Application.DataPipeline.Utilities;

/// <summary>
/// One equipment entry of a museum roster as the model extracted it.
/// </summary>
public sealed record AiRosterEntry
{
    /// <summary>
    /// Every field is a nullable string because the prompt tells the model to send null for
    /// anything unknown.
    /// </summary>
    public string? Railroad { get; init; }
    public string? Number { get; init; }
    public string? Name { get; init; }
    public string? Type { get; init; }
    public string? Builder { get; init; }
    public string? Year { get; init; }
    public string? Notes { get; init; }
}

/// <summary>
/// Extracts structured roster entries from the raw text of a museum's PDF roster (multi-column
/// layouts the regex parsers miss) through a chat model answering in JSON.
/// </summary>
public class AiPdfRosterParser
{
    private readonly AzureOpenAIClient _client;
    private readonly string _deployment;
    private readonly ILogger<AiPdfRosterParser> _logger;

    public AiPdfRosterParser(AzureOpenAIClient client, IConfiguration configuration, ILogger<AiPdfRosterParser> logger)
    {
        _client = client;
        // The deployment name comes from configuration, falling back to "gpt-4o" when the key is
        // absent.
        _deployment = configuration["DataPipeline:RosterParser:Deployment"] ?? "gpt-4o";
        _logger = logger;
    }

    public async Task<List<AiRosterEntry>> ParseRosterWithAiAsync(string rosterText, string museumName, CancellationToken cancellationToken = default)
    {
        var messages = new List<ChatMessage>
        {
            new SystemChatMessage(
                "You extract railroad equipment from museum roster text. Answer with a JSON object " +
                "{\"entries\":[{\"railroad\",\"number\",\"name\",\"type\",\"builder\",\"year\",\"notes\"}]} " +
                "holding one entry per piece of equipment; use null for unknown fields."),
            new UserChatMessage($"Museum: {museumName}\n\n{rosterText}")
        };
        // The chat options come from AzureOpenAIHelper for this deployment, alongside the JSON
        // answer format the prompt asks for.
        var response = await _client.GetChatClient(_deployment)
            .CompleteChatAsync(messages, AzureOpenAIHelper.CreateJsonChatOptions(_deployment), cancellationToken);
        // Only the first content part is read. Text that is not valid JSON throws here and is not
        // caught.
        using var doc = JsonDocument.Parse(response.Value.Content[0].Text);
        // Web defaults match property names without regard to case, so "railroad" binds to
        // Railroad. A missing "entries" property or a JSON null both give an empty list.
        var entries = doc.RootElement.TryGetProperty("entries", out var list)
            ? list.Deserialize<List<AiRosterEntry>>(new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new()
            : new List<AiRosterEntry>();
        _logger.LogInformation("AI roster parse of {Museum}: {Count} entries", museumName, entries.Count);
        return entries;
    }
}
