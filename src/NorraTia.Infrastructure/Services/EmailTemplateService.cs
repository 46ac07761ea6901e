/*
 * Stores and serves email templates from the tenant database, with an in-memory cache keyed by
 * template name in front of lookups. GetByNameAsync is the only method that fills the cache, and
 * RenderTemplateAsync reads templates through it. CreateAsync and UpdateAsync check the body
 * syntax with the renderer before touching the database. Each edit first saves the previous
 * subject and body as a version row. UpdateAsync and SetActiveStatusAsync drop the cached entry
 * after saving, so later lookups see the change. RollbackToVersionAsync goes through UpdateAsync,
 * so a rollback is recorded as a new forward version.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using System.Text.Json;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for managing and rendering email templates
/// </summary>
public class EmailTemplateService : IEmailTemplateService
{
    private readonly TenantDbContext _context;
    private readonly ITemplateRenderer _renderer;
    private readonly IMemoryCache _cache;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<EmailTemplateService> _logger;
    /// <summary>
    /// Cache keys are this prefix plus the template name. Entries expire 60 minutes after they are
    /// stored, whether or not they are read in that time.
    /// </summary>
    private const string CacheKeyPrefix = "EmailTemplate_";
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(60);

    public EmailTemplateService(
        TenantDbContext context,
        ITemplateRenderer renderer,
        IMemoryCache cache,
        ICurrentUserService currentUserService,
        ILogger<EmailTemplateService> logger)
    {
        _context = context;
        _renderer = renderer;
        _cache = cache;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<EmailTemplate?> GetByNameAsync(string name, CancellationToken cancellationToken = default)
    {
        var cacheKey = $"{CacheKeyPrefix}{name}";
        
        // A cache hit skips the IsActive and DeletedAt checks. Only active, non-deleted templates
        // are ever stored, and status changes made here remove the entry.
        if (_cache.TryGetValue<EmailTemplate>(cacheKey, out var cachedTemplate))
        {
            _logger.LogDebug("Email template '{TemplateName}' retrieved from cache", name);
            return cachedTemplate;
        }

        var template = await _context.EmailTemplates
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Name == name && t.IsActive && t.DeletedAt == null, cancellationToken);

        // Misses are not cached, so each lookup of an unknown or inactive name queries the
        // database again.
        if (template != null)
        {
            _cache.Set(cacheKey, template, CacheDuration);
            _logger.LogDebug("Email template '{TemplateName}' cached for {Duration} minutes", 
                name, CacheDuration.TotalMinutes);
        }
        else
        {
            _logger.LogWarning("Email template '{TemplateName}' not found", name);
        }

        return template;
    }

    public async Task<List<EmailTemplate>> GetAllAsync(
        string? category = null,
        bool? isActive = null,
        CancellationToken cancellationToken = default)
    {
        // Soft-deleted rows are always excluded. A null or empty category, or a null isActive,
        // leaves that field unfiltered.
        var query = _context.EmailTemplates
            .Where(t => t.DeletedAt == null)
            .AsQueryable();

        if (!string.IsNullOrEmpty(category))
        {
            query = query.Where(t => t.Category == category);
        }

        if (isActive.HasValue)
        {
            query = query.Where(t => t.IsActive == isActive.Value);
        }

        return await query
            .OrderBy(t => t.Category)
            .ThenBy(t => t.Name)
            .AsNoTracking()
            .ToListAsync(cancellationToken);
    }

    public async Task<string> RenderTemplateAsync(
        string templateName,
        Dictionary<string, object?> variables,
        CancellationToken cancellationToken = default)
    {
        // A missing or inactive template throws instead of rendering to an empty string. Only
        // BodyHtml is rendered here; the subject is not processed.
        var template = await GetByNameAsync(templateName, cancellationToken);
        
        if (template == null)
        {
            throw new InvalidOperationException($"Email template '{templateName}' not found");
        }

        try
        {
            var rendered = _renderer.Render(template.BodyHtml, variables);
            
            _logger.LogDebug("Template '{TemplateName}' rendered successfully", templateName);
            
            return rendered;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to render template '{TemplateName}'", templateName);
            // The bare throw rethrows the original exception with its stack trace after logging.
            throw;
        }
    }

    public async Task<EmailTemplate> CreateAsync(
        string name,
        string friendlyName,
        string category,
        string subject,
        string bodyHtml,
        string[] variables,
        bool isSystemTemplate = false,
        CancellationToken cancellationToken = default)
    {
        // Validate template syntax
        if (!_renderer.Validate(bodyHtml, out var error))
        {
            throw new InvalidOperationException($"Invalid template syntax: {error}");
        }

        // Check if name already exists
        var exists = await _context.EmailTemplates
            .AnyAsync(t => t.Name == name && t.DeletedAt == null, cancellationToken);

        // Uniqueness is checked only against non-deleted rows, so the name of a soft-deleted
        // template can be reused. This uniqueness is what lets the name serve as the cache key.
        if (exists)
        {
            throw new InvalidOperationException($"Template with name '{name}' already exists");
        }

        var template = EmailTemplate.Create(
            name,
            friendlyName,
            category,
            subject,
            bodyHtml,
            isSystemTemplate: isSystemTemplate,
            createdBy: _currentUserService.UserId.ToString() ?? "system");

        // Set variables
        template.Variables = JsonSerializer.Serialize(variables);

        // Variables are stored as a JSON array of names, for example ["UserName","ResetLink"].
        _context.EmailTemplates.Add(template);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Created email template '{TemplateName}' (ID: {TemplateId})",
            name, template.Id);

        return template;
    }

    public async Task UpdateAsync(
        Guid templateId,
        string subject,
        string bodyHtml,
        string? changeReason = null,
        CancellationToken cancellationToken = default)
    {
        // Validate template syntax
        if (!_renderer.Validate(bodyHtml, out var error))
        {
            throw new InvalidOperationException($"Invalid template syntax: {error}");
        }

        var template = await _context.EmailTemplates
            .Include(t => t.Versions)
            .FirstOrDefaultAsync(t => t.Id == templateId && t.DeletedAt == null, cancellationToken);

        if (template == null)
        {
            throw new InvalidOperationException($"Template with ID '{templateId}' not found");
        }

        // Save current version to history
        var version = new EmailTemplateVersion
        {
            TemplateId = template.Id,
            Version = template.Version,
            Subject = template.Subject,
            BodyHtml = template.BodyHtml,
            ChangedBy = _currentUserService.UserId,
            ChangedAt = DateTime.UtcNow,
            ChangeReason = changeReason,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        // The history row captures the state before the edit under the old version number. For
        // example, a template at version 3 produces history row 3 holding the old content, and the
        // template itself becomes version 4.
        _context.EmailTemplateVersions.Add(version);

        // Update template
        template.Subject = subject;
        template.BodyHtml = bodyHtml;
        template.Version++;
        template.UpdatedAt = DateTime.UtcNow;
        template.UpdatedBy = _currentUserService.UserId.ToString() ?? "system";

        // The history row and the template change are committed by the same SaveChanges call.
        await _context.SaveChangesAsync(cancellationToken);

        // Invalidate cache
        var cacheKey = $"{CacheKeyPrefix}{template.Name}";
        // The cache entry is removed only after the save succeeds, so a failed save leaves the
        // cached copy in place.
        _cache.Remove(cacheKey);

        _logger.LogInformation(
            "Updated email template '{TemplateName}' (ID: {TemplateId}) to version {Version}. Reason: {Reason}",
            template.Name, templateId, template.Version, changeReason ?? "No reason provided");
    }

    public async Task SetActiveStatusAsync(Guid templateId, bool isActive, CancellationToken cancellationToken = default)
    {
        var template = await _context.EmailTemplates
            .FirstOrDefaultAsync(t => t.Id == templateId && t.DeletedAt == null, cancellationToken);

        if (template == null)
        {
            throw new InvalidOperationException($"Template with ID '{templateId}' not found");
        }

        // Once deactivated and evicted, the template makes GetByNameAsync return null and
        // RenderTemplateAsync throw.
        template.IsActive = isActive;
        template.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync(cancellationToken);

        // Invalidate cache
        var cacheKey = $"{CacheKeyPrefix}{template.Name}";
        _cache.Remove(cacheKey);

        _logger.LogInformation(
            "Email template '{TemplateName}' (ID: {TemplateId}) {Status}",
            template.Name, templateId, isActive ? "activated" : "deactivated");
    }

    public async Task<List<EmailTemplateVersion>> GetVersionHistoryAsync(Guid templateId, CancellationToken cancellationToken = default)
    {
        // Results come newest first and hold only earlier states. The live content is never in
        // this list until the next update archives it.
        return await _context.EmailTemplateVersions
            .Where(v => v.TemplateId == templateId)
            .OrderByDescending(v => v.Version)
            .AsNoTracking()
            .ToListAsync(cancellationToken);
    }

    public async Task RollbackToVersionAsync(
        Guid templateId,
        int targetVersion,
        string reason,
        CancellationToken cancellationToken = default)
    {
        var template = await _context.EmailTemplates
            .FirstOrDefaultAsync(t => t.Id == templateId && t.DeletedAt == null, cancellationToken);

        if (template == null)
        {
            throw new InvalidOperationException($"Template with ID '{templateId}' not found");
        }

        // History rows always carry numbers below the current version, so targeting the current
        // version number throws here.
        var version = await _context.EmailTemplateVersions
            .FirstOrDefaultAsync(v => v.TemplateId == templateId && v.Version == targetVersion, cancellationToken);

        if (version == null)
        {
            throw new InvalidOperationException($"Version {targetVersion} not found for template '{template.Name}'");
        }

        // UpdateAsync validates the body again and archives the present content. For example,
        // rolling back from version 5 to version 2 archives version 5 and makes the template
        // version 6 with version 2's subject and body.
        await UpdateAsync(
            templateId,
            version.Subject,
            version.BodyHtml,
            $"Rollback to version {targetVersion}: {reason}",
            cancellationToken);

        _logger.LogInformation(
            "Rolled back email template '{TemplateName}' (ID: {TemplateId}) to version {TargetVersion}",
            template.Name, templateId, targetVersion);
    }
}
