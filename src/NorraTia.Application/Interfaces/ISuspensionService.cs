using NorraTia.Domain.Entities.Moderation;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Suspension types and scopes are plain strings, so callers must use the same spellings. A null
/// scope in HasActiveSuspensionAsync applies no scope filter, and a null durationHours in
/// CreateSuspensionAsync sets no length. Expired suspensions are ended only when
/// ProcessExpiredSuspensionsAsync runs. The ending and extension calls take a suspension id, not a
/// user id.
/// </summary>
public interface ISuspensionService
{
    /// <summary>
    /// Create a new suspension for a user
    /// </summary>
    Task<UserSuspension> CreateSuspensionAsync(
        Guid userId,
        Guid moderationActionId,
        string suspensionType,
        string scope,
        string reason,
        string publicReason,
        int? durationHours = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get active suspension for a user
    /// </summary>
    Task<UserSuspension?> GetActiveSuspensionAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if user has active suspension
    /// </summary>
    Task<bool> HasActiveSuspensionAsync(Guid userId, string? scope = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all active suspensions
    /// </summary>
    Task<List<UserSuspension>> GetActiveSuspensionsAsync(int skip = 0, int take = 50, CancellationToken cancellationToken = default);

    /// <summary>
    /// End suspension manually
    /// </summary>
    Task EndSuspensionAsync(
        Guid suspensionId,
        Guid endedBy,
        string reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Extend suspension duration
    /// </summary>
    Task ExtendSuspensionAsync(
        Guid suspensionId,
        int additionalHours,
        string reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Process expired suspensions (auto-end)
    /// </summary>
    Task ProcessExpiredSuspensionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get suspension count by type
    /// </summary>
    Task<Dictionary<string, int>> GetSuspensionCountsByTypeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Record suspended user login attempt (for circumvention detection)
    /// </summary>
    Task RecordLoginAttemptAsync(Guid userId, CancellationToken cancellationToken = default);
}
