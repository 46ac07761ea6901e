using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Social media service for content management, scheduling, and content calendar.
/// Handles social post creation, cross-platform publishing, and content scheduling.
/// </summary>
public interface IDppSocialService
{
    #region Post Management

    /// <summary>
    /// Creates a new social media post.
    /// </summary>
    /// <param name="dto">Post creation data</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Created post entity</returns>
    Task<DppSocialPost> CreatePostAsync(CreateSocialPostDto dto, CancellationToken ct = default);

    /// <summary>
    /// Updates an existing post.
    /// </summary>
    /// <param name="postId">Post ID to update</param>
    /// <param name="dto">Update data</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Updated post entity</returns>
    Task<DppSocialPost> UpdatePostAsync(Guid postId, UpdateSocialPostDto dto, CancellationToken ct = default);

    /// <summary>
    /// Gets a post by ID.
    /// </summary>
    /// <param name="postId">Post ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Post entity</returns>
    Task<DppSocialPost?> GetByIdAsync(Guid postId, CancellationToken ct = default);

    /// <summary>
    /// Gets all posts for an organization.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of posts</returns>
    Task<List<DppSocialPost>> GetByOrganizationAsync(Guid organizationId, CancellationToken ct = default);

    /// <summary>
    /// Schedules a post for future publishing.
    /// </summary>
    /// <param name="postId">Post ID</param>
    /// <param name="publishAt">When to publish (UTC)</param>
    /// <param name="ct">Cancellation token</param>
    Task SchedulePostAsync(Guid postId, DateTime publishAt, CancellationToken ct = default);

    /// <summary>
    /// Immediately publishes a post to its target platforms.
    /// </summary>
    /// <param name="postId">Post ID</param>
    /// <param name="ct">Cancellation token</param>
    Task PublishNowAsync(Guid postId, CancellationToken ct = default);

    /// <summary>
    /// Deletes a post.
    /// </summary>
    /// <param name="postId">Post ID</param>
    /// <param name="ct">Cancellation token</param>
    Task DeletePostAsync(Guid postId, CancellationToken ct = default);

    #endregion

    #region Cross-Posting and Multi-Platform Content

    /// <summary>
    /// Creates platform-specific posts from a single content source.
    /// </summary>
    /// <param name="dto">Cross-post configuration with source content and target platforms</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of created posts</returns>
    Task<List<DppSocialPost>> CreateCrossPostAsync(CreateCrossPostDto dto, CancellationToken ct = default);

    #endregion

    #region Bulk Scheduler Operations

    /// <summary>
    /// Validates bulk posts from CSV file before scheduling.
    /// </summary>
    /// <param name="csvStream">CSV file stream</param>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Validation result</returns>
    Task<BulkScheduleValidationResult> ValidateBulkScheduleAsync(Stream csvStream, Guid organizationId, CancellationToken ct = default);

    /// <summary>
    /// Schedules multiple posts from bulk data.
    /// </summary>
    /// <param name="posts">List of posts to schedule</param>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Bulk scheduling result</returns>
    Task<BulkScheduleResult> BulkSchedulePostsAsync(List<BulkPostDto> posts, Guid organizationId, CancellationToken ct = default);

    /// <summary>
    /// Generates a CSV template for bulk scheduling.
    /// </summary>
    /// <param name="ct">Cancellation token</param>
    /// <returns>CSV template as byte array</returns>
    Task<byte[]> GenerateBulkScheduleTemplateAsync(CancellationToken ct = default);

    #endregion

    #region Content Calendar

    /// <summary>
    /// Gets calendar entries for a date range.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="range">Date range</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Calendar entries</returns>
    Task<List<ContentCalendarEntry>> GetCalendarAsync(Guid organizationId, DateRange range, CancellationToken ct = default);

    /// <summary>
    /// Reschedules a post.
    /// </summary>
    /// <param name="postId">Post ID</param>
    /// <param name="newDateTime">New scheduled date and time</param>
    /// <param name="ct">Cancellation token</param>
    Task RescheduleAsync(Guid postId, DateTime newDateTime, CancellationToken ct = default);

    #endregion
}
