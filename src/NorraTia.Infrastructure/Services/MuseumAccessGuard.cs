/*
 * Looks up a museum-type organization by id, skipping soft-deleted ones, and, when a user id is
 * given, that user's live membership role in it, using a fresh read-only context per call. A
 * missing museum returns NotFound without querying membership; otherwise the result carries the
 * museum, the role (null for anonymous callers and non-members) and a membership flag.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

// Resolves a museum organization and the given user's membership role in it.
public sealed class MuseumAccessGuard : IMuseumAccessGuard
{
    private readonly IDbContextFactory<TenantDbContext> _contextFactory;

    public MuseumAccessGuard(IDbContextFactory<TenantDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<MuseumAccessResult> ResolveAsync(Guid museumId, Guid? userId, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var museum = await db.Organizations.AsNoTracking()
            .FirstOrDefaultAsync(o => o.Id == museumId && o.DeletedAt == null && o.Type == OrganizationType.Museum, cancellationToken);
        if (museum is null)
        {
            return MuseumAccessResult.NotFound;
        }

        OrganizationRole? membershipRole = null;
        if (userId.HasValue)
        {
            var uid = userId.Value;
            var membership = await db.OrganizationMemberships.AsNoTracking()
                .FirstOrDefaultAsync(m => m.OrganizationId == museumId && m.UserId == uid && m.DeletedAt == null, cancellationToken);
            membershipRole = membership?.Role;
        }

        // The flag is derived from the role, so it is false both for anonymous callers and for
        // users without a live membership row.
        return new MuseumAccessResult(museum, membershipRole, membershipRole.HasValue);
    }
}
