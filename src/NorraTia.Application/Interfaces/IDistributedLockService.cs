using System;
using System.Threading.Tasks;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Distributed lock service for multi-server coordination
/// </summary>
public interface IDistributedLockService
{
    /// <summary>
    /// Try to acquire a distributed lock
    /// </summary>
    Task<IDistributedLock?> TryAcquireLockAsync(string resourceKey, TimeSpan lockTtl, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if a resource is locked
    /// </summary>
    Task<bool> IsLockedAsync(string resourceKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get lock holder information
    /// </summary>
    Task<string?> GetLockHolderAsync(string resourceKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Releases the lock only when the caller names the instance it expects to hold it, so a lock
    /// that has since passed to another holder is not cleared by a stale request.
    /// </summary>
    Task<bool> ForceReleaseLockAsync(string resourceKey, string expectedHolderInstanceId, CancellationToken cancellationToken = default);
}
