/*
 * Declares comments and likes on any entity, identified by an entity type string and an id. It
 * covers adding comments with an optional parent comment id for replies, deleting and listing
 * them, and liking with a reaction that defaults to "like". Likes can also be removed, checked and
 * counted.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

public interface ISocialInteractionService
{
    Task<Comment> AddCommentAsync(Guid userId, string entityType, Guid entityId, string text, Guid? parentCommentId = null);
    Task DeleteCommentAsync(Guid commentId, Guid userId);
    Task<IEnumerable<Comment>> GetCommentsAsync(string entityType, Guid entityId);
    
    Task<Like> LikeAsync(Guid userId, string entityType, Guid entityId, string reaction = "like");
    Task UnlikeAsync(Guid userId, string entityType, Guid entityId);
    Task<bool> HasLikedAsync(Guid userId, string entityType, Guid entityId);
    Task<int> CountLikesAsync(string entityType, Guid entityId);
}
