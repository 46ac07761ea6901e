namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for sending admin notifications via email
/// </summary>
public interface IAdminNotificationService
{
    /// <summary>
    /// Get email addresses of global admins (SA tier)
    /// Used for system-wide alerts and maintenance notifications
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of global admin email addresses with email notifications enabled</returns>
    Task<IReadOnlyList<string>> GetGlobalAdminEmailsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get email addresses of organization admins for a specific organization
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of organization admin email addresses with email notifications enabled</returns>
    Task<IReadOnlyList<string>> GetOrganizationAdminEmailsAsync(Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get combined email addresses for both global and organization admins
    /// </summary>
    /// <param name="alertType">Alert type (used for filtering which alerts to send)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of admin email addresses</returns>
    Task<IReadOnlyList<string>> GetAdminEmailsForAlertTypeAsync(string alertType, CancellationToken cancellationToken = default);
}
