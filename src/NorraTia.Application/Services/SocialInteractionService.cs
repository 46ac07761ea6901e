/*
 * Records and reads comments and reactions on any entity, addressed by an entity type string plus
 * an id, through the shared database context, saving after each change. Comments are soft-deleted
 * and filtered out by their deletion time on read. Likes are removed outright. Liking the same
 * entity again finds the existing row and changes its reaction instead of adding a second row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services;

/// <summary>
/// Implementation of social interaction service for comments and likes
/// </summary>
public class SocialInteractionService : ISocialInteractionService
{
    private readonly IApplicationDbContext _dbContext;
    private readonly ILogger<SocialInteractionService> _logger;
    private readonly ICurrentUserService _currentUserService;

    public SocialInteractionService(
        IApplicationDbContext dbContext,
        ILogger<SocialInteractionService> logger,
        ICurrentUserService currentUserService)
    {
        _dbContext = dbContext;
        _logger = logger;
        _currentUserService = currentUserService;
    }

    public async Task<Comment> AddCommentAsync(
        Guid userId,
        string entityType,
        Guid entityId,
        string text,
        Guid? parentCommentId = null)
    {
        // Whitespace-only text such as "   " fails here rather than being stored as an empty
        // string after Trim.
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("Comment text is required", nameof(text));
        }

        var comment = Comment.Create(
            userId: userId,
            entityType: entityType,
            entityId: entityId,
            text: text.Trim(),
            parentCommentId: parentCommentId);

        await _dbContext.Comments.AddAsync(comment);
        await _dbContext.SaveChangesAsync();

        return comment;
    }

    public async Task DeleteCommentAsync(Guid commentId, Guid userId)
    {
        // A missing id returns quietly with nothing saved.
        var comment = await _dbContext.Comments.FirstOrDefaultAsync(c => c.Id == commentId);
        if (comment == null)
        {
            return;
        }

        // Verify ownership
        if (comment.UserId != userId)
        {
            // Ownership is checked against the passed userId, not the current user service.
            throw new UnauthorizedAccessException("You can only delete your own comments");
        }

        // Soft delete
        comment.SoftDelete();
        await _dbContext.SaveChangesAsync();
    }

    public async Task<IEnumerable<Comment>> GetCommentsAsync(string entityType, Guid entityId)
    {
        // Replies and top-level comments come back in one flat list, oldest first. Because
        // soft-deleted rows are dropped by DeletedAt, a deleted parent disappears while its
        // replies stay listed.
        return await _dbContext.Comments
            .Include(c => c.User)
            .Where(c => c.EntityType == entityType && c.EntityId == entityId && c.DeletedAt == null)
            .OrderBy(c => c.CreatedAt)
            .ToListAsync();
    }

    public async Task<Like> LikeAsync(
        Guid userId,
        string entityType,
        Guid entityId,
        string reaction = "like")
    {
        // Check if already liked
        var existing = await _dbContext.Likes
            .FirstOrDefaultAsync(l => l.UserId == userId && l.EntityType == entityType && l.EntityId == entityId);

        // The lookup ignores reaction, so "like" then "love" on the same entity leaves one row
        // with Reaction "love" and a fresh UpdatedAt.
        if (existing != null)
        {
            // Update reaction
            existing.Reaction = reaction;
            existing.UpdatedAt = DateTime.UtcNow;
            await _dbContext.SaveChangesAsync();
            return existing;
        }

        // Organization comes from the current user service, not from userId, and is set only when
        // a row is created; an update keeps the existing row's organization.
        var organizationId = _currentUserService.OrganizationId;
        var like = Like.Create(userId, organizationId, entityType, entityId, reaction);
        await _dbContext.Likes.AddAsync(like);
        await _dbContext.SaveChangesAsync();

        return like;
    }

    public async Task UnlikeAsync(Guid userId, string entityType, Guid entityId)
    {
        // Removes the row whatever its reaction; with no row, nothing is saved.
        var like = await _dbContext.Likes
            .FirstOrDefaultAsync(l => l.UserId == userId && l.EntityType == entityType && l.EntityId == entityId);

        if (like != null)
        {
            _dbContext.Likes.Remove(like);
            await _dbContext.SaveChangesAsync();
        }
    }

    public async Task<bool> HasLikedAsync(Guid userId, string entityType, Guid entityId)
    {
        // True for any reaction value, not only "like".
        return await _dbContext.Likes
            .AnyAsync(l => l.UserId == userId && l.EntityType == entityType && l.EntityId == entityId);
    }

    public async Task<int> CountLikesAsync(string entityType, Guid entityId)
    {
        // Counts every reaction kind together, so two "like" rows and one "love" row give 3.
        return await _dbContext.Likes
            .Where(l => l.EntityType == entityType && l.EntityId == entityId)
            .CountAsync();
    }
}
