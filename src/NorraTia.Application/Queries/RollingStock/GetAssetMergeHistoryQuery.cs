/*
 * Returns the merge history of one rolling stock item within one organization, newest first, with
 * each entry's non-deleted field changes and the merging user's name and email. The handler checks
 * both ids, confirms the item exists for that organization and is not soft-deleted, then loads the
 * history. It reads the users in a second query and joins them to the history in memory.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RollingStock;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RollingStock;

public class GetAssetMergeHistoryQuery : IQuery<Result<List<AssetMergeHistoryDto>>>
{
    public Guid RollingStockId { get; set; }
    public Guid OrganizationId { get; set; }

    public GetAssetMergeHistoryQuery(Guid rollingStockId, Guid organizationId)
    {
        RollingStockId = rollingStockId;
        OrganizationId = organizationId;
    }
}

/// <summary>
/// Each call makes up to three database round trips: the ownership check, the history load with its
/// field changes, and one user lookup.
/// </summary>
public class GetAssetMergeHistoryQueryHandler
    : IQueryHandler<GetAssetMergeHistoryQuery, Result<List<AssetMergeHistoryDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetAssetMergeHistoryQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<List<AssetMergeHistoryDto>>> HandleAsync(
        GetAssetMergeHistoryQuery query,
        CancellationToken cancellationToken = default)
    {
        // Empty ids fail before any database call. RollingStockId is checked first, so a query
        // with both ids empty reports only that one.
        if (query.RollingStockId == Guid.Empty)
            return Result<List<AssetMergeHistoryDto>>.Failure("RollingStockId is required");

        if (query.OrganizationId == Guid.Empty)
            return Result<List<AssetMergeHistoryDto>>.Failure("OrganizationId is required");

        // Verify rolling stock belongs to the organization
        var rollingStockExists = await _context.RollingStocks
            .AnyAsync(rs =>
                rs.Id == query.RollingStockId &&
                rs.OrganizationId == query.OrganizationId &&
                rs.DeletedAt == null,
                cancellationToken);

        // A missing item, a soft-deleted item and an item from another organization all return
        // this same failure, so callers cannot tell them apart.
        if (!rollingStockExists)
            return Result<List<AssetMergeHistoryDto>>.Failure("Rolling stock not found or access denied");

        // Get merge history with field changes
        var mergeHistory = await _context.AssetMergeHistory
            .Where(h => h.RollingStockId == query.RollingStockId &&
                       h.OrganizationId == query.OrganizationId &&
                       h.DeletedAt == null)
            .Include(h => h.FieldChanges.Where(fc => fc.DeletedAt == null))
            .OrderByDescending(h => h.MergedAt)
            .ToListAsync(cancellationToken);

        // Get user information separately
        var userIds = mergeHistory.Select(h => h.UserId).Distinct().ToList();
        // All distinct UserIds go into one query, projected to four columns. If the history is
        // empty, the id list is empty and no user is loaded.
        var userLookup = await _context.Users
            .Where(u => userIds.Contains(u.Id))
            .Select(u => new
            {
                u.Id,
                u.FirstName,
                u.LastName,
                u.Email
            })
            .ToListAsync(cancellationToken);

        // The dictionary keyed by user Id lets each history row find its user in memory without
        // another query.
        var userDictionary = userLookup.ToDictionary(u => u.Id);

        // For example, FirstName "Ana" with an empty LastName gives "Ana " trimmed to "Ana". A
        // UserId with no matching user yields "Unknown User" and a null email. Field changes keep
        // the order of the loaded collection, since no sort is applied to them.
        var result = mergeHistory.Select(h => new AssetMergeHistoryDto
        {
            Id = h.Id,
            RollingStockId = h.RollingStockId,
            OrganizationId = h.OrganizationId,
            UserId = h.UserId,
            UserName = userDictionary.ContainsKey(h.UserId)
                ? $"{userDictionary[h.UserId].FirstName} {userDictionary[h.UserId].LastName}".Trim()
                : "Unknown User",
            UserEmail = userDictionary.ContainsKey(h.UserId)
                ? userDictionary[h.UserId].Email
                : null,
            MergeType = h.MergeType,
            FieldsChanged = h.FieldsChanged,
            ConfidenceScore = h.ConfidenceScore,
            MergedAt = h.MergedAt,
            FieldChanges = h.FieldChanges.Select(fc => new FieldChangeDto
            {
                Id = fc.Id,
                FieldName = fc.FieldName,
                OldValue = fc.OldValue,
                NewValue = fc.NewValue,
                MergeStrategy = fc.MergeStrategy,
                CreatedAt = fc.CreatedAt
            }).ToList()
        }).ToList();

        // An item with no history still succeeds, with an empty list.
        return Result<List<AssetMergeHistoryDto>>.Success(result);
    }
}
