/*
 * Stores and reads per-organization message templates and auto-response rules through the tenant
 * database context, and picks the rule that answers an incoming message. Each change loads or
 * creates an entity, calls a method on that entity to change it, and saves at once, so every call
 * is its own unit of work. Deletes call Deactivate on the entity instead of removing the row, and
 * the list queries filter on IsActive. FindMatchingAutoResponseAsync loads active rules by
 * descending priority, checks platform and message type, and then tests the trigger, using
 * ContainsKeyword for keyword rules.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Dpp;

public class DppTemplateService : IDppTemplateService
{
    private readonly TenantDbContext _context;
    private readonly ILogger<DppTemplateService> _logger;

    public DppTemplateService(TenantDbContext context, ILogger<DppTemplateService> logger)
    {
        _context = context;
        _logger = logger;
    }

    #region Message Templates

    /// <summary>
    /// Only the organization's active templates are returned. A null or empty category means every
    /// category; any other value must match exactly. Results are sorted by category and then by
    /// name.
    /// </summary>
    public async Task<List<DppMessageTemplate>> GetTemplatesAsync(Guid organizationId, string? category = null, CancellationToken cancellationToken = default)
    {
        var query = _context.DppMessageTemplates
            .Where(t => t.OrganizationId == organizationId && t.IsActive);

        if (!string.IsNullOrEmpty(category))
        {
            query = query.Where(t => t.Category == category);
        }

        return await query.OrderBy(t => t.Category).ThenBy(t => t.Name).ToListAsync(cancellationToken);
    }

    public async Task<DppMessageTemplate?> GetTemplateByShortcutAsync(Guid organizationId, string shortcut, CancellationToken cancellationToken = default)
    {
        // The argument is lower-cased but the stored Shortcut is compared as it is, so a match
        // needs the shortcut to be stored in lower case. Only active templates are found, and null
        // comes back when none matches.
        return await _context.DppMessageTemplates
            .FirstOrDefaultAsync(t => t.OrganizationId == organizationId && t.Shortcut == shortcut.ToLowerInvariant() && t.IsActive, cancellationToken);
    }

    public async Task<DppMessageTemplate> CreateTemplateAsync(
        Guid organizationId,
        string name,
        string content,
        string? category = null,
        string? shortcut = null,
        CancellationToken cancellationToken = default)
    {
        var template = DppMessageTemplate.Create(organizationId, name, content, category, shortcut);
        _context.DppMessageTemplates.Add(template);
        await _context.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Created message template {Name} for org {OrgId}", name, organizationId);
        return template;
    }

    public async Task<DppMessageTemplate> UpdateTemplateAsync(
        Guid templateId,
        string name,
        string content,
        string? category,
        string? shortcut,
        CancellationToken cancellationToken = default)
    {
        // FindAsync looks up by key only, with no organization or IsActive check, and a missing id
        // throws.
        var template = await _context.DppMessageTemplates.FindAsync(new object[] { templateId }, cancellationToken)
            ?? throw new InvalidOperationException($"Template {templateId} not found");

        template.Update(name, content, category, shortcut);
        await _context.SaveChangesAsync(cancellationToken);
        return template;
    }

    public async Task DeleteTemplateAsync(Guid templateId, CancellationToken cancellationToken = default)
    {
        // An unknown id is ignored. A found template is deactivated, not removed from the table.
        var template = await _context.DppMessageTemplates.FindAsync(new object[] { templateId }, cancellationToken);
        if (template is not null)
        {
            template.Deactivate();
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task<string> ApplyTemplateAsync(Guid templateId, Dictionary<string, string> variables, CancellationToken cancellationToken = default)
    {
        var template = await _context.DppMessageTemplates.FindAsync(new object[] { templateId }, cancellationToken)
            ?? throw new InvalidOperationException($"Template {templateId} not found");

        // Usage is recorded and saved before the variables are applied, so the count is kept even
        // if ApplyVariables then fails.
        template.RecordUsage();
        await _context.SaveChangesAsync(cancellationToken);

        return template.ApplyVariables(variables);
    }

    #endregion

    #region Auto-Response Rules

    public async Task<List<DppAutoResponse>> GetAutoResponsesAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        // Each rule comes with its response template loaded, highest priority first, with ties
        // ordered by name.
        return await _context.DppAutoResponses
            .Include(r => r.ResponseTemplate)
            .Where(r => r.OrganizationId == organizationId && r.IsActive)
            .OrderByDescending(r => r.Priority)
            .ThenBy(r => r.Name)
            .ToListAsync(cancellationToken);
    }

    public async Task<DppAutoResponse> CreateAutoResponseAsync(
        Guid organizationId,
        string name,
        DppAutoResponseTrigger triggerType,
        string? triggerCondition,
        Guid templateId,
        int platforms,
        CancellationToken cancellationToken = default)
    {
        var rule = DppAutoResponse.Create(organizationId, name, triggerType, triggerCondition, templateId, platforms);
        _context.DppAutoResponses.Add(rule);
        await _context.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Created auto-response rule {Name} for org {OrgId}", name, organizationId);
        return rule;
    }

    public async Task<DppAutoResponse> UpdateAutoResponseAsync(
        Guid ruleId,
        string name,
        DppAutoResponseTrigger? triggerType,
        string? triggerCondition,
        Guid? templateId,
        CancellationToken cancellationToken = default)
    {
        var rule = await _context.DppAutoResponses.FindAsync(new object[] { ruleId }, cancellationToken)
            ?? throw new InvalidOperationException($"Auto-response rule {ruleId} not found");

        rule.Update(name, triggerType, triggerCondition, templateId);
        await _context.SaveChangesAsync(cancellationToken);
        return rule;
    }

    public async Task DeleteAutoResponseAsync(Guid ruleId, CancellationToken cancellationToken = default)
    {
        // Unknown ids are ignored, and found rules are deactivated, not deleted.
        var rule = await _context.DppAutoResponses.FindAsync(new object[] { ruleId }, cancellationToken);
        if (rule is not null)
        {
            rule.Deactivate();
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task<DppAutoResponse?> FindMatchingAutoResponseAsync(
        Guid organizationId,
        DppPlatform platform,
        DppInboxMessageType messageType,
        string content,
        CancellationToken cancellationToken = default)
    {
        // There is no secondary sort here, so the database decides the order among rules of equal
        // priority, and that order decides which of them wins.
        var rules = await _context.DppAutoResponses
            .Include(r => r.ResponseTemplate)
            .Where(r => r.OrganizationId == organizationId && r.IsActive)
            .OrderByDescending(r => r.Priority)
            .ToListAsync(cancellationToken);

        foreach (var rule in rules)
        {
            if (!rule.AppliesToPlatform(platform) || !rule.AppliesToMessageType(messageType))
                continue;

            // FirstContact matches whenever the platform and type checks pass. NewFollower matches
            // only messages of that type, and any other trigger type never matches.
            var matches = rule.TriggerType switch
            {
                DppAutoResponseTrigger.Keyword => ContainsKeyword(content, rule.TriggerCondition),
                DppAutoResponseTrigger.FirstContact => true,
                DppAutoResponseTrigger.NewFollower => messageType == DppInboxMessageType.NewFollower,
                _ => false
            };

            if (matches)
            {
                // Only the first matching rule has its trigger recorded and saved, and the later
                // rules are not examined. Null is returned when nothing matches.
                rule.RecordTrigger();
                await _context.SaveChangesAsync(cancellationToken);
                return rule;
            }
        }

        return null;
    }

    private static bool ContainsKeyword(string content, string? keywordCondition)
    {
        // The condition is a comma-separated list, trimmed, with empty entries dropped, and a null
        // condition gives no keywords and so no match. Matching is a case-insensitive substring
        // search. For example, the condition "price, Cost ," yields price and Cost, and the
        // content "What is the COST?" matches on cost. Because it is a substring search, price
        // also matches prices.
        var keywords = keywordCondition?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            ?? Array.Empty<string>();
        var lowerContent = content.ToLowerInvariant();
        return keywords.Any(k => lowerContent.Contains(k.ToLowerInvariant()));
    }

    #endregion
}
