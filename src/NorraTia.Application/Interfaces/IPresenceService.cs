namespace NorraTia.Application.Interfaces
{
    /// <summary>
    /// Service for tracking user online presence
    /// </summary>
    public interface IPresenceService
    {
        /// <summary>
        /// Check if a user is currently online
        /// </summary>
        Task<bool> IsUserOnlineAsync(Guid userId);

        /// <summary>
        /// Get presence status for multiple users
        /// </summary>
        Task<Dictionary<Guid, bool>> GetUserPresenceAsync(IEnumerable<Guid> userIds);

        /// <summary>
        /// Update user's last activity timestamp
        /// </summary>
        Task UpdateLastActivityAsync(Guid userId);

        /// <summary>
        /// Get the last seen timestamp for a user
        /// </summary>
        Task<DateTime?> GetLastSeenAsync(Guid userId);

        /// <summary>
        /// Mark user as explicitly online (via heartbeat)
        /// </summary>
        Task SetOnlineAsync(Guid userId);

        /// <summary>
        /// Mark user as explicitly offline (logout)
        /// </summary>
        Task SetOfflineAsync(Guid userId);
    }
}
