using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Commands;

/// <summary>
/// Command to archive a conversation.
/// </summary>
public record ArchiveConversationCommand : ICommand<ConversationActionResult>
{
    /// <summary>
    /// Each command carries only a conversation id, so the five commands share one result type.
    /// </summary>
    public Guid ConversationId { get; init; }
}

/// <summary>
/// Command to unarchive a conversation.
/// </summary>
public record UnarchiveConversationCommand : ICommand<ConversationActionResult>
{
    public Guid ConversationId { get; init; }
}

/// <summary>
/// Command to mute a conversation.
/// </summary>
public record MuteConversationCommand : ICommand<ConversationActionResult>
{
    public Guid ConversationId { get; init; }
}

/// <summary>
/// Command to unmute a conversation.
/// </summary>
public record UnmuteConversationCommand : ICommand<ConversationActionResult>
{
    public Guid ConversationId { get; init; }
}

/// <summary>
/// Command for a user to leave a conversation.
/// </summary>
public record LeaveConversationCommand : ICommand<ConversationActionResult>
{
    /// <summary>
    /// No user id is carried, so the user who leaves is not part of this record.
    /// </summary>
    public Guid ConversationId { get; init; }
}

/// <summary>
/// Result of a conversation action.
/// </summary>
public record ConversationActionResult
{
    /// <summary>
    /// The conversation id is returned even when Success is false.
    /// </summary>
    public Guid ConversationId { get; init; }
    public bool Success { get; init; }
    /// <summary>
    /// Null is allowed, because nothing here requires an error message.
    /// </summary>
    public string? Error { get; init; }
}
