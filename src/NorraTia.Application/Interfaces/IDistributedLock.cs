using System;
using System.Threading.Tasks;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Represents an acquired distributed lock
/// </summary>
public interface IDistributedLock : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Resource key this lock protects
    /// </summary>
    string ResourceKey { get; }

    /// <summary>
    /// Unique token identifying this lock holder
    /// </summary>
    string LockToken { get; }

    /// <summary>
    /// When the lock was acquired
    /// </summary>
    DateTime AcquiredAt { get; }

    /// <summary>
    /// When the lock expires
    /// </summary>
    DateTime ExpiresAt { get; }

    /// <summary>
    /// Whether the lock is still valid
    /// </summary>
    bool IsValid { get; }

    /// <summary>
    /// Extend the lock TTL
    /// </summary>
    Task<bool> ExtendAsync(TimeSpan @extension, CancellationToken cancellationToken = default);

    /// <summary>
    /// Release the lock explicitly
    /// </summary>
    Task ReleaseAsync(CancellationToken cancellationToken = default);
}
