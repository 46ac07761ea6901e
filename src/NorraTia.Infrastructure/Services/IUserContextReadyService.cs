using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service to track when the current user context (UserId, OrganizationId) is fully loaded and ready.
/// Prevents premature database queries before user context is established.
/// </summary>
public interface IUserContextReadyService
{
    /// <summary>
    /// Gets whether the user context is fully loaded and ready.
    /// </summary>
    bool IsReady { get; }

    /// <summary>
    /// Gets the current UserId (only valid when IsReady is true).
    /// </summary>
    Guid UserId { get; }

    /// <summary>
    /// Gets the current OrganizationId (only valid when IsReady is true).
    /// </summary>
    Guid OrganizationId { get; }

    /// <summary>
    /// Waits until user context is ready.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if context became ready, false otherwise</returns>
    Task<bool> WaitUntilReadyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks the context as ready.
    /// </summary>
    void MarkReady(Guid userId, Guid organizationId);

    /// <summary>
    /// Resets the ready state.
    /// </summary>
    void Reset();
}
