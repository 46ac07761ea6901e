/*
 * Parameters for one page of club chat messages: organization, requesting user, an optional
 * OlderThan timestamp, and a page size that defaults to 50.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.ClubChat;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.ClubChat;

public class GetClubChatMessagesQuery : IQuery<Result<GetClubChatMessagesResult>>
{
    public Guid OrganizationId { get; set; }
    public Guid RequestingUserId { get; set; }
    public DateTime? OlderThan { get; set; }
    public int PageSize { get; set; } = 50;
}
