/*
 * Request to delete one message by its id, paired with a result reporting success or an error.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Commands;

public record DeleteMessageCommand() : ICommand<DeleteMessageResult>
{
    public Guid MessageId { get; init; }
}

public record DeleteMessageResult()
{
    public Guid MessageId { get; init; }
    public bool Success { get; init; }
    public string? Error { get; init; }
}
