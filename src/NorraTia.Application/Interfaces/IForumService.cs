namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for forum-specific operations
/// </summary>
public interface IForumService
{
    /// <summary>
    /// Check if user can post in a forum category
    /// </summary>
    Task<bool> CanUserPostInCategoryAsync(Guid userId, Guid categoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if user is a forum moderator
    /// </summary>
    Task<bool> IsUserModerator(Guid userId, Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify thread subscribers about an event
    /// </summary>
    Task NotifyThreadSubscribersAsync(Guid threadId, Guid excludeUserId, string action, CancellationToken cancellationToken = default);

    /// <summary>
    /// Update a thread's search vector for better search results
    /// </summary>
    Task UpdateThreadSearchIndexAsync(Guid threadId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get popular tags in an organization
    /// </summary>
    Task<List<string>> GetTrendingTagsAsync(Guid organizationId, int count = 10, CancellationToken cancellationToken = default);
}
