/*
 * Loads the current user's interface display settings for the current tenant, or falls back to
 * fixed defaults. The query record takes no parameters, so the handler reads the user and tenant
 * ids from the database context. It looks up one non-deleted preferences row and projects just
 * four display fields from it. It then wraps them in InterfacePreferencesResult, where Found tells
 * whether a stored row was used.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.UserPreferences;

/// <summary>
/// Query to fetch current user's interface preferences.
/// </summary>
public record GetInterfacePreferencesQuery : IQuery<InterfacePreferencesResult>;

/// <summary>
/// Result containing the user's interface preferences.
/// </summary>
public record InterfacePreferencesResult(
    bool Found,
    InterfaceStyle InterfaceStyle,
    TerminalPhosphorColor PhosphorColor,
    bool CrtEffects,
    bool UppercaseMode);

/// <summary>
/// Handler for fetching current user's interface preferences.
/// </summary>
public class GetInterfacePreferencesQueryHandler : IQueryHandler<GetInterfacePreferencesQuery, InterfacePreferencesResult>
{
    /// <summary>
    /// The context supplies both the preference data and the ids of the current user and tenant;
    /// the handler holds no other state.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetInterfacePreferencesQueryHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="GetInterfacePreferencesQueryHandler"/> class.
    /// </summary>
    /// <param name="context">The application database context.</param>
    /// <param name="logger">The logger instance.</param>
    public GetInterfacePreferencesQueryHandler(IApplicationDbContext context, ILogger<GetInterfacePreferencesQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <inheritdoc/>
    public async Task<InterfacePreferencesResult> HandleAsync(
        GetInterfacePreferencesQuery query,
        CancellationToken cancellationToken)
    {
        // Both ids come from the context rather than from the query, so the result always reflects
        // whoever the context resolves as current.
        var userId = _context.CurrentUserId;
        var organizationId = _context.CurrentTenantId;

        // A missing user or tenant id returns the defaults without querying the database, instead
        // of throwing.
        if (!userId.HasValue || !organizationId.HasValue)
        {
            _logger.LogDebug("Cannot load interface preferences: User or organization not set, returning defaults");
            return new InterfacePreferencesResult(
                Found: false,
                InterfaceStyle: InterfaceStyle.Legacy,
                PhosphorColor: TerminalPhosphorColor.Amber,
                CrtEffects: false,
                UppercaseMode: true);
        }

        // AsNoTracking plus the anonymous projection reads only the four display columns without
        // change tracking. FirstOrDefaultAsync applies no ordering, so if several rows match,
        // which one is returned is not fixed; with no match it yields null.
        var preferences = await _context.UserPreferences
            .AsNoTracking()
            .Where(p => p.UserId == userId.Value && 
                        p.OrganizationId == organizationId.Value &&
                        p.DeletedAt == null)
            .Select(p => new {
                p.InterfaceStyle,
                p.TerminalPhosphorColor,
                p.TerminalCrtEffects,
                p.TerminalUppercaseMode
            })
            .FirstOrDefaultAsync(cancellationToken);

        // Found is false on both default paths, which lets callers distinguish stored settings
        // from the Legacy, Amber, effects-off, uppercase-on fallback.
        if (preferences == null)
        {
            _logger.LogDebug("No interface preferences found for user {UserId} org {OrgId}, returning defaults", 
                userId.Value, organizationId.Value);
            return new InterfacePreferencesResult(
                Found: false,
                InterfaceStyle: InterfaceStyle.Legacy,
                PhosphorColor: TerminalPhosphorColor.Amber,
                CrtEffects: false,
                UppercaseMode: true);
        }

        _logger.LogDebug("Loaded interface preferences for user {UserId} org {OrgId}: Style={Style}", 
            userId.Value, organizationId.Value, preferences.InterfaceStyle);

        // Stored values pass through unchanged, so a saved row that happens to equal the defaults
        // still reports Found as true.
        return new InterfacePreferencesResult(
            Found: true,
            InterfaceStyle: preferences.InterfaceStyle,
            PhosphorColor: preferences.TerminalPhosphorColor,
            CrtEffects: preferences.TerminalCrtEffects,
            UppercaseMode: preferences.TerminalUppercaseMode);
    }
}
