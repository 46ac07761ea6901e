using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Commands;

/// <summary>
/// Command to remove a participant from a group conversation.
/// </summary>
public record RemoveParticipantCommand : ICommand<ParticipantResult>
{
    public Guid ConversationId { get; init; }
    /// <summary>
    /// The command carries only the target user; nothing in it names who is asking for the removal.
    /// </summary>
    public Guid UserId { get; init; }
}

/// <summary>
/// Command to promote a participant to admin in a group conversation.
/// </summary>
public record PromoteToAdminCommand : ICommand<ParticipantResult>
{
    public Guid ConversationId { get; init; }
    public Guid UserId { get; init; }
}

/// <summary>
/// Result of participant modification.
/// </summary>
public record ParticipantResult
{
    /// <summary>
    /// Both identifiers come back in the result, so a caller can match it to the request without
    /// keeping its own state.
    /// </summary>
    public Guid ConversationId { get; init; }
    public Guid UserId { get; init; }
    public bool Success { get; init; }
    public string? Error { get; init; }
}
