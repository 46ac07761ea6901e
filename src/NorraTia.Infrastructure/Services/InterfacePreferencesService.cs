/*
 * Reads and writes a user's interface display settings (style, phosphor color, CRT effects and
 * uppercase mode) in the UserPreferences table, scoped to one user within one organization. Each
 * call creates and disposes its own TenantDbContext from the factory, so the two methods share no
 * context state. Each call sets the tenant id to the organization before querying. Loading turns
 * any exception into a null result. Saving upserts the matching non-deleted row and reports a
 * failure whose message mentions organization_id as false.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Users;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

public class InterfacePreferencesService : IInterfacePreferencesService
{
    /// <summary>
    /// A factory rather than an injected context lets each method own a short-lived context,
    /// disposed by await using when the call ends.
    /// </summary>
    private readonly IDbContextFactory<TenantDbContext> _contextFactory;
    private readonly ILogger<InterfacePreferencesService> _logger;

    public InterfacePreferencesService(
        IDbContextFactory<TenantDbContext> contextFactory,
        ILogger<InterfacePreferencesService> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    public async Task<InterfacePreferencesDto?> GetPreferencesAsync(Guid userId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // The tenant id is set before any query runs, matching the organization id also
            // filtered on below.
            context.SetTenantId(organizationId);

            // Read-only path: the query is untracked and projects only the four interface columns
            // rather than loading the whole entity.
            var prefs = await context.UserPreferences
                .AsNoTracking()
                .Where(p => p.UserId == userId && p.OrganizationId == organizationId && p.DeletedAt == null)
                .Select(p => new
                {
                    p.InterfaceStyle,
                    p.TerminalPhosphorColor,
                    p.TerminalCrtEffects,
                    p.TerminalUppercaseMode
                })
                .FirstOrDefaultAsync(cancellationToken);

            // Callers also get null from the catch below, so null means either no saved row or a
            // failed load.
            if (prefs is null)
            {
                _logger.LogDebug("No interface preferences found for user {UserId} org {OrgId}", userId, organizationId);
                return null;
            }

            _logger.LogDebug("Loaded interface preferences for user {UserId} org {OrgId}: Style={Style}",
                userId, organizationId, prefs.InterfaceStyle);

            return new InterfacePreferencesDto
            {
                InterfaceStyle = prefs.InterfaceStyle,
                TerminalPhosphorColor = prefs.TerminalPhosphorColor,
                TerminalCrtEffects = prefs.TerminalCrtEffects,
                TerminalUppercaseMode = prefs.TerminalUppercaseMode
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error loading interface preferences for user {UserId}", userId);
            return null;
        }
    }

    public async Task<bool> SavePreferencesAsync(
        Guid userId,
        Guid organizationId,
        InterfaceStyle interfaceStyle,
        TerminalPhosphorColor phosphorColor,
        bool crtEffects,
        bool uppercaseMode,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        context.SetTenantId(organizationId);

        // This query is tracked, so assignments to a found entity are detected and written by
        // SaveChangesAsync.
        var prefs = await context.UserPreferences
            .Where(p => p.UserId == userId && p.OrganizationId == organizationId && p.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        if (prefs is null)
        {
            // The new row carries only the ids here; the four settings are assigned below for both
            // the insert and update paths.
            prefs = new UserPreference
            {
                UserId = userId,
                OrganizationId = organizationId
            };
            context.UserPreferences.Add(prefs);
        }

        prefs.InterfaceStyle = interfaceStyle;
        prefs.TerminalPhosphorColor = phosphorColor;
        prefs.TerminalCrtEffects = crtEffects;
        prefs.TerminalUppercaseMode = uppercaseMode;

        // This is logged before saving, so it also appears when the save then fails and false is
        // returned.
        _logger.LogInformation("Saved interface preferences for user {UserId} org {OrgId}: Style={Style}, Color={Color}",
            userId, organizationId, interfaceStyle, phosphorColor);

        try
        {
            await context.SaveChangesAsync(cancellationToken);
            return true;
        }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("organization_id") == true)
        {
            _logger.LogError(ex, "Failed to save interface preferences — user {UserId} or org {OrgId} not found in database",
                userId, organizationId);
            return false;
        }
    }
}
