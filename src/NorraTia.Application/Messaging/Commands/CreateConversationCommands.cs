using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Commands;

/// <summary>
/// Command to create a direct conversation with another user.
/// </summary>
public record CreateDirectConversationCommand : ICommand<CreateConversationResult>
{
    /// <summary>
    /// Only the other party is named; the first party is not carried in the command.
    /// </summary>
    public Guid OtherUserId { get; init; }
}

/// <summary>
/// Result of creating a conversation.
/// </summary>
public record CreateConversationResult
{
    public Guid ConversationId { get; init; }
    /// <summary>
    /// This flag is separate from Success, so the result can report an existing conversation apart
    /// from whether the call succeeded.
    /// </summary>
    public bool IsExisting { get; init; }
    public bool Success { get; init; }
    public string? Error { get; init; }
}
