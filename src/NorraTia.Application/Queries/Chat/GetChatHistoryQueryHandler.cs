using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Chat;

public class GetChatHistoryQueryHandler : IQueryHandler<GetChatHistoryQuery, List<ChatMessageDto>>
{
    private readonly IApplicationDbContext _context;

    public GetChatHistoryQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Returns one page of the organization's chat, newest first; deleted messages are left out.
    /// With BeforeMessageId, only messages sent before that one come back (an unknown id is
    /// ignored).
    /// </summary>
    public async Task<List<ChatMessageDto>> HandleAsync(GetChatHistoryQuery query, CancellationToken cancellationToken = default)
    {
        var messages = _context.ChatMessages
            .Where(m => m.OrganizationId == query.OrganizationId && m.DeletedAt == null);

        if (query.BeforeMessageId.HasValue)
        {
            var before = await _context.ChatMessages
                .FirstOrDefaultAsync(m => m.Id == query.BeforeMessageId.Value, cancellationToken);

            if (before is not null)
            {
                messages = messages.Where(m => m.CreatedAt < before.CreatedAt);
            }
        }

        return await messages
            .OrderByDescending(m => m.CreatedAt)
            .Take(query.PageSize)
            .Select(m => new ChatMessageDto
            {
                Id = m.Id,
                UserId = m.UserId,
                Message = m.Message,
                CreatedAt = m.CreatedAt,
                IsEdited = m.IsEdited,
                EditedAt = m.EditedAt,
                ReplyToMessageId = m.ReplyToMessageId
            })
            .ToListAsync(cancellationToken);
    }
}
