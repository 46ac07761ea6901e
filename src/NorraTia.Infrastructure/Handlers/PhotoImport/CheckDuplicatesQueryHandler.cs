/*
 * Reports which of the query's perceptual hashes already belong to stored research photos. The
 * database is searched only when CheckResearchLibrary is set. Otherwise, or when the lookup
 * throws, the result carries an empty list, so a failed check looks the same to the caller as
 * finding no duplicates.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Queries.PhotoImport;
using NorraTia.Infrastructure.Data;
using NorraTia.SharedKernel;

namespace NorraTia.Infrastructure.Handlers.PhotoImport;

/// <summary>
/// Handler for checking duplicate photos using perceptual hashes.
/// </summary>
public class CheckDuplicatesQueryHandler : IQueryHandler<CheckDuplicatesQuery, CheckDuplicatesResult>
{
    private readonly TenantDbContext _dbContext;
    private readonly ILogger<CheckDuplicatesQueryHandler> _logger;

    public CheckDuplicatesQueryHandler(
        TenantDbContext dbContext,
        ILogger<CheckDuplicatesQueryHandler> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task<CheckDuplicatesResult> HandleAsync(
        CheckDuplicatesQuery query,
        CancellationToken cancellationToken)
    {
        var duplicateHashes = new List<string>();

        try
        {
            // Only hashes that match a stored photo come back. There is no Distinct, so a hash
            // shared by several photos appears once per photo, and the list can hold repeats.
            if (query.CheckResearchLibrary)
            {
                // Check against existing research photos
                var existingHashes = await _dbContext.Set<Domain.Entities.Research.ResearchPhoto>()
                    .Where(p => p.PerceptualHash != null && query.PerceptualHashes.Contains(p.PerceptualHash))
                    .Select(p => p.PerceptualHash!)
                    .ToListAsync(cancellationToken);

                duplicateHashes.AddRange(existingHashes);
            }

            // The found count is the number of matching photo rows, which can be higher than the
            // number of distinct hashes.
            _logger.LogDebug(
                "Duplicate check for org {OrgId}: {Checked} hashes checked, {Found} duplicates found",
                query.OrganizationId, query.PerceptualHashes.Count, duplicateHashes.Count);

            return new CheckDuplicatesResult
            {
                DuplicateHashes = duplicateHashes
            };
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed rather than rethrown, and an empty result is
            // returned.
            _logger.LogError(ex, "Error checking duplicates for org {OrgId}", query.OrganizationId);
            return new CheckDuplicatesResult
            {
                DuplicateHashes = new List<string>()
            };
        }
    }
}
