/*
 * Contract for recording authentication events: login success and failure, account lockout,
 * password change and logout. Login failure takes a nullable user id and a failure reason; only
 * login success records whether MFA was used, and logout accepts a null IP address.
 */
using System;

namespace NorraTia.Infrastructure.Services;

public interface IAuditService
{
    Task LogLoginSuccessAsync(Guid userId, string email, string ipAddress, 
        string userAgent, string? deviceInfo, Guid? sessionId, bool usedMfa, 
        CancellationToken cancellationToken = default);

    Task LogLoginFailureAsync(Guid? userId, string email, string ipAddress, 
        string userAgent, string? deviceInfo, string failureReason, 
        CancellationToken cancellationToken = default);

    Task LogAccountLockoutAsync(Guid userId, string email, string ipAddress, 
        string reason, CancellationToken cancellationToken = default);

    Task LogPasswordChangeAsync(Guid userId, string email, string ipAddress, 
        bool success, string? failureReason = null, CancellationToken cancellationToken = default);

    Task LogLogoutAsync(Guid userId, string email, string? ipAddress, 
        Guid? sessionId, CancellationToken cancellationToken = default);
}
