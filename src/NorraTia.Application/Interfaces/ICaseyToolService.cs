using NorraTia.Application.DTOs.AiChat;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Provides CASEY with ~57 tools to interact with NorraTia data across 12 domains.
/// </summary>
public interface ICaseyToolService
{
    /// <summary>
    /// Returns Anthropic tool definitions for all available tools.
    /// Called at Claude request time to inject the tools array.
    /// </summary>
    IReadOnlyList<CaseyToolDefinition> GetToolDefinitions();

    /// <summary>
    /// Executes a tool by name with JSON-serialized arguments.
    /// Returns a JSON-serialized string result.
    /// </summary>
    Task<string> ExecuteToolAsync(string toolName, string argumentsJson, Guid organizationId, Guid userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes a tool with optional chat attachments (for tools that need access to shared files).
    /// Called when chat attachments are present; initiates tool execution with attachment context.
    /// </summary>
    Task<string> ExecuteToolAsync(string toolName, string argumentsJson, Guid organizationId, Guid userId, List<ChatAttachmentDto> attachments, CancellationToken cancellationToken = default);
}
