/*
 * Searches an organization's chat logs for moderation review. The caller's organization is
 * required, and each optional filter on the query narrows the set further, combined with AND. The
 * result is sorted newest first, paged and projected into ChatLogDto. Soft-deleted messages are
 * kept and reported through IsDeleted rather than filtered out.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Features.Moderation.Queries;

public record GetChatLogsQuery : NorraTia.SharedKernel.IQuery<Result<List<ChatLogDto>>>
{
    public Guid? UserId { get; init; }
    public Guid? ChannelId { get; init; }
    public DateTime? FromDate { get; init; }
    public DateTime? ToDate { get; init; }
    /// <summary>
    /// Only true filters to reported messages; false and null both return flagged and unflagged
    /// logs.
    /// </summary>
    public bool? FlaggedOnly { get; init; }
    public int Skip { get; init; } = 0;
    /// <summary>
    /// With the defaults, the 100 newest logs come back; Skip 100 with Take 100 returns the next
    /// 100.
    /// </summary>
    public int Take { get; init; } = 100;
}

public class ChatLogDto
{
    public Guid Id { get; init; }
    public Guid SenderId { get; init; }
    public string SenderName { get; init; } = string.Empty;
    public string ChannelType { get; init; } = string.Empty;
    public Guid? ChannelId { get; init; }
    public string MessageContent { get; init; } = string.Empty;
    public DateTime SentAt { get; init; }
    public bool IsFlagged { get; init; }
    public string? FlagReason { get; init; }
    public bool IsDeleted { get; init; }
}

public class GetChatLogsQueryHandler : NorraTia.SharedKernel.IQueryHandler<GetChatLogsQuery, Result<List<ChatLogDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetChatLogsQueryHandler(IApplicationDbContext context, ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<Result<List<ChatLogDto>>> HandleAsync(GetChatLogsQuery query, CancellationToken cancellationToken)
    {
        var organizationId = _currentUserService.OrganizationId;
        if (organizationId == Guid.Empty)
            return Result<List<ChatLogDto>>.Failure("Organization context required");

        var chatLogsQuery = _context.ChatLogs.Where(c => c.OrganizationId == organizationId);

        if (query.UserId.HasValue)
        {
            chatLogsQuery = chatLogsQuery.Where(c => c.SenderId == query.UserId.Value);
        }

        if (query.ChannelId.HasValue)
        {
            chatLogsQuery = chatLogsQuery.Where(c => c.ChannelId == query.ChannelId.Value);
        }

        // FromDate and ToDate are both inclusive: with 10:00 to 12:00, a message sent at exactly
        // 12:00 is returned.
        if (query.FromDate.HasValue)
        {
            chatLogsQuery = chatLogsQuery.Where(c => c.SentAt >= query.FromDate.Value);
        }

        if (query.ToDate.HasValue)
        {
            chatLogsQuery = chatLogsQuery.Where(c => c.SentAt <= query.ToDate.Value);
        }

        // The comparison is with true because FlaggedOnly is a bool?, so a null value leaves the
        // query unfiltered.
        if (query.FlaggedOnly == true)
        {
            chatLogsQuery = chatLogsQuery.Where(c => c.HasActiveReport);
        }

        // SenderName is always the fixed text "User". IsFlagged mirrors HasActiveReport,
        // FlagReason carries AutoModeratedReason, and IsDeleted is true whenever DeletedAt is set.
        var chatLogs = await chatLogsQuery
            .OrderByDescending(c => c.SentAt)
            .Skip(query.Skip)
            .Take(query.Take)
            .Select(c => new ChatLogDto
            {
                Id = c.Id,
                SenderId = c.SenderId,
                SenderName = "User",
                ChannelType = c.ChannelType,
                ChannelId = c.ChannelId,
                MessageContent = c.MessageContent,
                SentAt = c.SentAt,
                IsFlagged = c.HasActiveReport,
                FlagReason = c.AutoModeratedReason,
                IsDeleted = c.DeletedAt != null
            })
            .ToListAsync(cancellationToken);

        return Result<List<ChatLogDto>>.Success(chatLogs);
    }
}
