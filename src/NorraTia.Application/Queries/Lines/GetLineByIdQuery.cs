/*
 * Asks for one line's details by ID for an optional viewer. Moderators are included by default,
 * and recent members only on request, capped at ten unless changed.
 */
using NorraTia.Application.DTOs.Lines;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Lines;

public class GetLineByIdQuery : IQuery<LineDetailDto>
{
    public Guid LineId { get; set; }
    public Guid? CurrentUserId { get; set; }
    public bool IncludeModerators { get; set; } = true;
    public bool IncludeRecentMembers { get; set; } = false;
    public int RecentMembersLimit { get; set; } = 10;
}
