/*
 * Input record for creating a group conversation; Title and ParticipantIds default to empty
 * values, not null, when left unset.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Commands;

public record CreateGroupConversationCommand() : ICommand<CreateConversationResult>
{
    public string Title { get; init; } = string.Empty;
    public List<Guid> ParticipantIds { get; init; } = new();
    public string? Description { get; init; }
    public string? AvatarUrl { get; init; }
}
