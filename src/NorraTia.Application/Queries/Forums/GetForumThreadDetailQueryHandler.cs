/*
 * Loads one forum thread for display with up to three database queries through the shared context.
 * The first query projects the thread to a DTO. The second reads its non-deleted replies in
 * creation order. The third runs only when a viewer is given and checks for that viewer's like
 * row. A missing or soft-deleted thread returns a failure result before replies or likes are read.
 * Replies come back as one flat list, and any nesting is carried only by each reply's
 * ParentReplyId.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Forums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Forums;

/// <summary>
/// Handler for GetForumThreadDetailQuery.
/// </summary>
public class GetForumThreadDetailQueryHandler : IQueryHandler<GetForumThreadDetailQuery, GetForumThreadDetailResult>
{
    private readonly IApplicationDbContext _context;

    public GetForumThreadDetailQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Reads the thread with its replies, oldest first; a soft-deleted thread is not found.
    /// UserHasLiked tells whether ViewerId liked the thread.
    /// </summary>
    public async Task<GetForumThreadDetailResult> HandleAsync(
        GetForumThreadDetailQuery query,
        CancellationToken cancellationToken = default)
    {
        // The Select runs inside the query, so only the listed columns are read and no thread
        // entity is materialised; FirstOrDefaultAsync yields null when the id matches nothing or
        // only a deleted row.
        var thread = await _context.ForumThreads
            .Where(t => t.Id == query.ThreadId && t.DeletedAt == null)
            .Select(t => new ForumThreadDto
            {
                Id = t.Id,
                CategoryId = t.CategoryId,
                AuthorId = t.AuthorId,
                Title = t.Title,
                Slug = t.Slug,
                Content = t.Content,
                IsPinned = t.IsPinned,
                IsLocked = t.IsLocked,
                IsAnswered = t.IsAnswered,
                AcceptedAnswerId = t.AcceptedAnswerId,
                ReplyCount = t.ReplyCount,
                ViewCount = t.ViewCount,
                LikeCount = t.LikeCount,
                LastReplyAt = t.LastReplyAt,
                Tags = t.Tags,
                CreatedAt = t.CreatedAt
            })
            .FirstOrDefaultAsync(cancellationToken);

        // A missing id and a soft-deleted thread give the same message, so the caller cannot tell
        // them apart.
        if (thread == null)
        {
            return new GetForumThreadDetailResult
            {
                Success = false,
                ErrorMessage = "Thread not found"
            };
        }

        // Replies are filtered by query.ThreadId, which equals the found thread's id. Soft-deleted
        // replies are dropped, but moderated ones stay in the list with IsModerated set. Ordering
        // by CreatedAt alone gives no fixed order for replies with equal timestamps.
        var replies = await _context.ForumReplies
            .Where(r => r.ThreadId == query.ThreadId && r.DeletedAt == null)
            .OrderBy(r => r.CreatedAt)
            .Select(r => new ForumReplyDto
            {
                Id = r.Id,
                ParentReplyId = r.ParentReplyId,
                AuthorId = r.AuthorId,
                Content = r.Content,
                IsAnswer = r.IsAnswer,
                LikeCount = r.LikeCount,
                IsModerated = r.IsModerated,
                CreatedAt = r.CreatedAt
            })
            .ToListAsync(cancellationToken);

        // The && short-circuits: with no ViewerId the like query is never sent and UserHasLiked is
        // false. With a viewer, AnyAsync only checks that a matching row exists.
        var userHasLiked = query.ViewerId.HasValue && await _context.ThreadLikes
            .AnyAsync(l => l.ThreadId == query.ThreadId && l.UserId == query.ViewerId.Value, cancellationToken);

        return new GetForumThreadDetailResult
        {
            Success = true,
            Thread = thread,
            Replies = replies,
            UserHasLiked = userHasLiked
        };
    }
}
