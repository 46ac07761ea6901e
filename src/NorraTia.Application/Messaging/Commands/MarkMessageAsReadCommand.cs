using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Commands;

/// <summary>
/// Command to mark a message as read.
/// </summary>
public record MarkMessageAsReadCommand() : ICommand<MarkAsReadResult>
{
    public Guid MessageId { get; init; }
}

/// <summary>
/// Command to mark an entire conversation as read.
/// </summary>
public record MarkConversationAsReadCommand() : ICommand<MarkAsReadResult>
{
    public Guid ConversationId { get; init; }
}

/// <summary>
/// Result of marking messages as read.
/// </summary>
public record MarkAsReadResult()
{
    public bool Success { get; init; }
    /// <summary>
    /// DateTime carries no fixed time zone here, so producer and consumer must agree on the Kind
    /// used.
    /// </summary>
    public DateTime ReadAt { get; init; }
    public string? Error { get; init; }
}
