using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Public club directory reads.
/// </summary>
public partial class ClubService : IClubService
{
    /// <summary>
    /// Returns non-deleted, non-private clubs of the given category,
    /// sorted by member count desc.
    ///
    /// ClubPrivacy.Private clubs are excluded from public directory listings.
    /// </summary>
    public async Task<IEnumerable<Organization>> GetPublicClubsAsync(
        ClubCategory category,
        int limit = 500)
    {
        // Each call creates its own context from the factory, and await using disposes it only
        // after ToListAsync has materialized the results, so returned entities never depend on a
        // live context.
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.Organizations
            .Where(c => c.Type == OrgType.Club
                        && c.DeletedAt == null
                        && c.ClubCategory == category
                        && c.ClubPrivacy != ClubPrivacy.Private)
            .OrderByDescending(c => c.ClubMemberCount)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Same as <see cref="GetPublicClubsAsync"/> but restricted to the
    /// featured set.
    /// </summary>
    public async Task<IEnumerable<Organization>> GetFeaturedAsync(int limit = 30)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.Organizations
            .Where(c => c.Type == OrgType.Club
                        && c.DeletedAt == null
                        && c.IsFeatured
                        && c.ClubPrivacy != ClubPrivacy.Private)
            .OrderByDescending(c => c.ClubMemberCount)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Contains search on Name + Description using the lower-cased query.
    /// Returns nothing when query is null/empty/whitespace.
    /// </summary>
    public async Task<IEnumerable<Organization>> SearchClubsAsync(string query, int limit = 50)
    {
        // Returning early means blank queries never open a context, and the caller gets an empty
        // array rather than null.
        if (string.IsNullOrWhiteSpace(query))
            return Array.Empty<Organization>();

        await using var context = await _contextFactory.CreateDbContextAsync();

        // The query and the stored Name and Description are all lower-cased before comparison.
        var lowerQuery = query.ToLowerInvariant();
        // The Description null check keeps clubs with no description matchable by Name alone.
        // Ordering happens before Take, so the limit keeps the largest clubs; a limit of 0 returns
        // an empty list.
        return await context.Organizations
            .Where(c => c.Type == OrgType.Club
                        && c.DeletedAt == null
                        && c.ClubPrivacy != ClubPrivacy.Private
                        && (c.Name.ToLower().Contains(lowerQuery)
                            || (c.Description != null
                                && c.Description.ToLower().Contains(lowerQuery))))
            .OrderByDescending(c => c.ClubMemberCount)
            .Take(limit)
            .ToListAsync();
    }
}
