using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing and rendering email templates.
/// </summary>
public interface IEmailTemplateService
{
    /// <summary>
    /// Get a template by its unique name with fallback chain:
    /// 1. Check database for template
    /// 2. Check embedded resources
    /// 3. Throw EmailTemplateNotFoundException
    /// </summary>
    Task<EmailTemplate?> GetByNameAsync(string name, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all templates, optionally filtered by category and active status.
    /// </summary>
    Task<List<EmailTemplate>> GetAllAsync(string? category = null, bool? isActive = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Render a template with the provided variables.
    /// Returns the rendered HTML body.
    /// </summary>
    Task<string> RenderTemplateAsync(string templateName, Dictionary<string, object> variables, CancellationToken cancellationToken = default);

    /// <summary>
    /// Create a new email template.
    /// </summary>
    Task<EmailTemplate> CreateAsync(string name, string friendlyName, string category, string subject, string bodyHtml, string[] variables, bool isSystemTemplate = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Update an existing email template. Creates a version history entry.
    /// </summary>
    Task UpdateAsync(Guid templateId, string subject, string bodyHtml, string? changeReason = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Toggle template active status.
    /// </summary>
    Task SetActiveStatusAsync(Guid templateId, bool isActive, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get version history for a template.
    /// </summary>
    Task<List<EmailTemplateVersion>> GetVersionHistoryAsync(Guid templateId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Rollback template to a previous version.
    /// </summary>
    Task RollbackToVersionAsync(Guid templateId, int targetVersion, string? reason, CancellationToken cancellationToken = default);
}
