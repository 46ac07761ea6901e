/*
 * Request to replace a message's text, paired with a result carrying the message id, content, edit
 * time and success or error.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Commands;

public record EditMessageCommand() : ICommand<EditMessageResult>
{
    public Guid MessageId { get; init; }
    /// <summary>
    /// Defaults to an empty string, not null, when left unset.
    /// </summary>
    public string NewContent { get; init; } = string.Empty;
}

public record EditMessageResult()
{
    public Guid MessageId { get; init; }
    public string Content { get; init; } = string.Empty;
    public DateTime EditedAt { get; init; }
    public bool Success { get; init; }
    public string? Error { get; init; }
}
