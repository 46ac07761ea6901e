using NorraTia.Application.Messaging.Queries;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Social listening service for brand monitoring on YouTube, Google, and LinkedIn.
/// </summary>
public interface IDppListeningService
{
    #region Query Management

    /// <summary>
    /// Gets all listening queries for an organization.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of listening queries</returns>
    Task<List<DppListeningQuery>> GetQueriesAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new listening query for monitoring brand mentions.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="name">Query name</param>
    /// <param name="queryType">Type of query</param>
    /// <param name="keywords">Keywords to monitor</param>
    /// <param name="platforms">Flags of platforms to monitor</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Created query</returns>
    Task<DppListeningQuery> CreateQueryAsync(
        Guid organizationId,
        string name,
        DppListeningQueryType queryType,
        string keywords,
        int platforms,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates a listening query.
    /// </summary>
    /// <param name="queryId">Query ID</param>
    /// <param name="name">Updated name</param>
    /// <param name="keywords">Updated keywords</param>
    /// <param name="excludeKeywords">Updated exclusion keywords</param>
    /// <param name="platforms">Updated platforms (optional)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Updated query</returns>
    Task<DppListeningQuery> UpdateQueryAsync(
        Guid queryId,
        string? name,
        string? keywords,
        string? excludeKeywords,
        int? platforms,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a listening query.
    /// </summary>
    /// <param name="queryId">Query ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task DeleteQueryAsync(
        Guid queryId,
        CancellationToken cancellationToken = default);

    #endregion

    #region Monitoring and Mention Discovery

    /// <summary>
    /// Gets a summary of all listening mentions for an organization across platforms.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="since">Get mentions since this date (optional)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Summary of the organization's mentions</returns>
    Task<ListeningSummary> GetSummaryAsync(
        Guid organizationId,
        DateTime? since = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets mentions for a specific listening query with pagination.
    /// </summary>
    /// <param name="queryId">Query ID</param>
    /// <param name="filter">Filter parameters (optional)</param>
    /// <param name="page">Page number</param>
    /// <param name="pageSize">Items per page</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Paginated mention results</returns>
    Task<PagedResult<DppListeningMention>> GetMentionsAsync(
        Guid queryId,
        MentionFilter? filter = null,
        int page = 1,
        int pageSize = 20,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds a discovered mention.
    /// </summary>
    /// <param name="queryId">Query ID that discovered this mention</param>
    /// <param name="platform">Source platform</param>
    /// <param name="externalId">External post/video ID</param>
    /// <param name="content">Mention content</param>
    /// <param name="mentionedAt">When the mention was created</param>
    /// <param name="authorName">Author's display name (optional)</param>
    /// <param name="authorHandle">Author's handle/username (optional)</param>
    /// <param name="contentUrl">URL to the content (optional)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Created mention</returns>
    Task<DppListeningMention> AddMentionAsync(
        Guid queryId,
        DppPlatform platform,
        string externalId,
        string content,
        DateTime mentionedAt,
        string? authorName = null,
        string? authorHandle = null,
        string? contentUrl = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks a mention as read/viewed.
    /// </summary>
    /// <param name="mentionId">Mention ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task MarkMentionAsReadAsync(
        Guid mentionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks a mention as actioned with additional details.
    /// </summary>
    /// <param name="mentionId">Mention ID</param>
    /// <param name="actionedBy">User or staff who actioned the mention</param>
    /// <param name="notes">Optional notes about the action taken</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task MarkMentionAsActionedAsync(
        Guid mentionId,
        string actionedBy,
        string? notes = null,
        CancellationToken cancellationToken = default);

    #endregion

    #region Analysis and Processing

    /// <summary>
    /// Analyzes sentiment for a mention.
    /// </summary>
    /// <param name="mentionId">Mention ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task AnalyzeSentimentAsync(
        Guid mentionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs a listening query.
    /// </summary>
    /// <param name="queryId">Query ID to run</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task RunQueryAsync(
        Guid queryId,
        CancellationToken cancellationToken = default);

    #endregion
}
