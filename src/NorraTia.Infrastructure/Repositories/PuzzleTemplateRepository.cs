/*
 * Queries puzzle templates for selection, moderation and listing, building on the _dbSet supplied
 * by BaseRepository. Every query bypasses the context's global query filters and instead excludes
 * soft-deleted rows through an explicit DeletedAt check. Most selection queries also require a
 * template to be both active and approved. Where several versions of a template can match, the
 * highest Version is taken. GetActiveScenarioTemplateAsync runs up to three queries, narrowing
 * from episode tag to era code and then to any template of the type that has an era.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Repositories;

public class PuzzleTemplateRepository : BaseRepository<PuzzleTemplate>, IPuzzleTemplateRepository
{
    public PuzzleTemplateRepository(TenantDbContext context) : base(context)
    {
    }

    public async Task<PuzzleTemplate?> GetActiveTemplateAsync(string puzzleType, CancellationToken cancellationToken = default)
    {
        // Of the active, approved versions of the type, the one with the highest Version is
        // returned, or null if there is none.
        return await _dbSet
            .IgnoreQueryFilters()
            .Where(t => t.PuzzleType == puzzleType
                     && t.IsActive
                     && t.IsApproved
                     && t.DeletedAt == null)
            .OrderByDescending(t => t.Version)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<PuzzleTemplate?> GetBySlugAsync(string slug, int? version = null, CancellationToken cancellationToken = default)
    {
        var query = _dbSet
            .IgnoreQueryFilters()
            .Where(t => t.Slug == slug && t.DeletedAt == null);

        // For a slug with versions 1, 2 and 3, asking for version 2 returns 2, asking for 5
        // returns null, and passing no version returns 3.
        if (version.HasValue)
        {
            query = query.Where(t => t.Version == version.Value);
        }
        else
        {
            query = query.OrderByDescending(t => t.Version);
        }

        return await query.FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<PuzzleTemplate>> GetEligibleTemplatesAsync(
        string puzzleCategory,
        int difficultyLevel,
        CancellationToken cancellationToken = default)
    {
        // Both bounds are inclusive. Difficulty 3 fits a template spanning 1 to 3 but not one
        // spanning 4 to 6. The most-played templates come first.
        return await _dbSet
            .IgnoreQueryFilters()
            .Where(t => t.PuzzleCategory == puzzleCategory
                     && t.IsActive
                     && t.IsApproved
                     && t.MinDifficulty <= difficultyLevel
                     && t.MaxDifficulty >= difficultyLevel
                     && t.DeletedAt == null)
            .OrderByDescending(t => t.PlayCount)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<PuzzleTemplate>> GetModerationQueueAsync(
        Guid? organizationId = null,
        CancellationToken cancellationToken = default)
    {
        // The queue holds unapproved templates that are not built-in. Without an organization id,
        // it spans all organizations.
        var query = _dbSet
            .IgnoreQueryFilters()
            .Where(t => !t.IsApproved && !t.IsBuiltIn && t.DeletedAt == null);

        if (organizationId.HasValue)
        {
            query = query.Where(t => t.OrganizationId == organizationId.Value);
        }

        // Oldest submissions come first, so the queue is worked in arrival order.
        return await query
            .OrderBy(t => t.CreatedAt)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<PuzzleTemplate>> GetBySubmitterAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        // Newest first, including templates not yet approved or not active.
        return await _dbSet
            .IgnoreQueryFilters()
            .Where(t => t.SubmittedByUserId == userId && t.DeletedAt == null)
            .OrderByDescending(t => t.CreatedAt)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<PuzzleTemplate>> GetByOrganizationAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        return await _dbSet
            .IgnoreQueryFilters()
            .Where(t => t.OrganizationId == organizationId && t.DeletedAt == null)
            .OrderByDescending(t => t.CreatedAt)
            .ToListAsync(cancellationToken);
    }

    public async Task<PuzzleTemplate?> GetActiveScenarioTemplateAsync(
        string puzzleType,
        string? eraCode = null,
        string? episodeTag = null,
        CancellationToken cancellationToken = default)
    {
        // A blank or whitespace-only episode tag skips this step. A tag that matches nothing falls
        // through to the era lookup.
        if (!string.IsNullOrWhiteSpace(episodeTag))
        {
            var episodeTemplate = await _dbSet
                .IgnoreQueryFilters()
                .Where(t => t.EpisodeTag == episodeTag
                         && t.PuzzleType == puzzleType
                         && t.IsActive
                         && t.IsApproved
                         && t.DeletedAt == null)
                .OrderByDescending(t => t.Version)
                .FirstOrDefaultAsync(cancellationToken);
            if (episodeTemplate is not null)
            {
                return episodeTemplate;
            }
        }

        // Reached when no episode tag was given or it matched nothing; it looks for the highest
        // active, approved version for the era code.
        if (!string.IsNullOrWhiteSpace(eraCode))
        {
            var eraTemplate = await _dbSet
                .IgnoreQueryFilters()
                .Where(t => t.EraCode == eraCode
                         && t.PuzzleType == puzzleType
                         && t.IsActive
                         && t.IsApproved
                         && t.DeletedAt == null)
                .OrderByDescending(t => t.Version)
                .FirstOrDefaultAsync(cancellationToken);
            if (eraTemplate is not null)
            {
                return eraTemplate;
            }
        }

        // The final fallback ignores the requested era. It takes the highest active, approved
        // version of the type that has any era code, so templates with a null EraCode are never
        // returned by this method.
        return await _dbSet
            .IgnoreQueryFilters()
            .Where(t => t.PuzzleType == puzzleType
                     && t.EraCode != null
                     && t.IsActive
                     && t.IsApproved
                     && t.DeletedAt == null)
            .OrderByDescending(t => t.Version)
            .FirstOrDefaultAsync(cancellationToken);
    }
}
