/*
 * Contract for user sessions: create from device info and IP, validate or invalidate by session
 * id, end all for a user, count active ones, and purge expired ones, returning a count.
 */
using System;
using System.Threading.Tasks;
using NorraTia.Domain.Identity;

namespace NorraTia.Infrastructure.Services;

public interface ISessionService
{
    Task<UserSession> CreateSessionAsync(Guid userId, string? deviceInfo, string ipAddress);
    Task<bool> ValidateSessionAsync(Guid sessionId);
    Task InvalidateSessionAsync(Guid sessionId);
    Task InvalidateAllUserSessionsAsync(Guid userId);
    Task<int> GetActiveSessionsCountAsync(Guid userId);
    Task<int> CleanupExpiredSessionsAsync();
}
