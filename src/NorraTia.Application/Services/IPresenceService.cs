/*
 * Reads online status for a single user and lists an organization's online users.
 */
using NorraTia.Application.DTOs;

namespace NorraTia.Application.Services;

public interface IPresenceService
{
    Task<UserPresenceDto> GetUserPresenceAsync(Guid userId, CancellationToken cancellationToken = default);

    Task<List<UserPresenceDto>> GetOnlineUsersAsync(Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other members, this takes no user id.
    /// </summary>
    Task UpdatePresenceAsync(bool isOnline, CancellationToken cancellationToken = default);

    Task<bool> IsUserOnlineAsync(Guid userId, CancellationToken cancellationToken = default);
}
