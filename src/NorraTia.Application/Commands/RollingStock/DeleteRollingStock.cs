/*
 * Deletes one rolling stock item along with its valuation histories, valuations and photos. It
 * then resettles the parent and duplicate flags on the remaining items that matched it. The
 * handler stages every removal and flag change on the context and commits them in a single
 * SaveChangesAsync call, then writes the activity log. It returns false when no item has the id.
 * Any exception is logged and rethrown to the caller.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RollingStock;

/// <summary>
/// Command to delete a rolling stock entry
/// </summary>
public class DeleteRollingStockCommand : ICommand<bool>
{
    /// <summary>
    /// The paired validator rejects Guid.Empty here.
    /// </summary>
    public Guid Id { get; set; }
}

/// <summary>
/// Validator for DeleteRollingStockCommand
/// </summary>
public class DeleteRollingStockCommandValidator : AbstractValidator<DeleteRollingStockCommand>
{
    public DeleteRollingStockCommandValidator()
    {
        // For a Guid, NotEmpty fails on Guid.Empty.
        RuleFor(x => x.Id)
            .NotEmpty().WithMessage("Rolling stock ID is required");
    }
}

/// <summary>
/// Handler for DeleteRollingStockCommand
/// </summary>
public class DeleteRollingStockCommandHandler : ICommandHandler<DeleteRollingStockCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IActivityLogService _activityLogService;
    private readonly ILogger<DeleteRollingStockCommandHandler> _logger;

    public DeleteRollingStockCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IActivityLogService activityLogService,
        ILogger<DeleteRollingStockCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _activityLogService = activityLogService;
        _logger = logger;
    }

    public async Task<bool> HandleAsync(DeleteRollingStockCommand request, CancellationToken cancellationToken)
    {
        try
        {
            // A missing id yields null, which becomes a false result rather than an exception.
            var rollingStock = await _context.RollingStocks
                .FirstOrDefaultAsync(rs => rs.Id == request.Id, cancellationToken);

            if (rollingStock == null)
            {
                _logger.LogWarning("Rolling stock with ID {Id} not found for deletion", request.Id);
                return false;
            }

            // Delete associated valuation histories
            var valuationHistories = await _context.ValuationHistories
                .Where(vh => vh.RollingStockId == request.Id)
                .ToListAsync(cancellationToken);

            // RemoveRange only stages deletions; nothing reaches the database until
            // SaveChangesAsync further down.
            if (valuationHistories.Any())
            {
                _context.ValuationHistories.RemoveRange(valuationHistories);
                _logger.LogInformation("Removing {Count} valuation histories associated with rolling stock {Id}",
                    valuationHistories.Count, request.Id);
            }

            // Delete associated valuations
            var valuations = await _context.Valuations
                .Where(v => v.RollingStockId == request.Id)
                .ToListAsync(cancellationToken);

            if (valuations.Any())
            {
                _context.Valuations.RemoveRange(valuations);
                _logger.LogInformation("Removing {Count} valuations associated with rolling stock {Id}",
                    valuations.Count, request.Id);
            }

            // Delete associated photos
            var hasPhotos = await _context.Photos
                .AnyAsync(p => p.EntityId == request.Id && p.EntityType == "RollingStock", cancellationToken);

            // Photos are linked by EntityId together with the "RollingStock" entity-type string,
            // not by a foreign key. The AnyAsync probe means the full photo list is loaded only
            // when at least one match exists.
            if (hasPhotos)
            {
                var photos = await _context.Photos
                    .Where(p => p.EntityId == request.Id && p.EntityType == "RollingStock")
                    .ToListAsync(cancellationToken);

                _context.Photos.RemoveRange(photos);
                _logger.LogInformation("Removing {Count} photos associated with rolling stock {Id}",
                    photos.Count, request.Id);
            }

            // Duplicate-group cleanup: find the remaining items that match
            // the deleted one and re-establish their parent/duplicate flags.
            var orgId = rollingStock.OrganizationId;
            var catType = rollingStock.Type;
            var catScale = rollingStock.Scale;
            // The mark is normalised: null becomes empty, then it is trimmed and upper-cased, so "
            // abc " becomes "ABC". The sibling query compares this value with stored marks exactly
            // as they are stored.
            var catRm = (rollingStock.ReportingMark ?? string.Empty).Trim().ToUpperInvariant();
            var catRn = rollingStock.RoadNumber;
            // A null road name becomes "Unknown", so an item without one matches siblings whose
            // stored road name is "Unknown".
            var catRoadName = (rollingStock.RoadName ?? "Unknown").Trim();

            IQueryable<NorraTia.Domain.Entities.RollingStock> catalogQuery;
            // Two matching rules exist. With a reporting mark, siblings must share that mark and
            // the road number. Without one, siblings must have an empty mark and the same road
            // name instead. For example, an empty mark with road name "Santa Fe" takes the second
            // branch.
            if (!string.IsNullOrWhiteSpace(catRm))
            {
                // The road-number test spells out the both-null case so two items without road
                // numbers count as equal. The item being deleted and soft-deleted rows are
                // excluded.
                catalogQuery = _context.RollingStocks.Where(r =>
                    r.OrganizationId == orgId &&
                    r.Type == catType &&
                    r.Scale == catScale &&
                    r.ReportingMark == catRm &&
                    ((r.RoadNumber == catRn) || (r.RoadNumber == null && catRn == null)) &&
                    r.Id != rollingStock.Id &&
                    r.DeletedAt == null);
            }
            else
            {
                catalogQuery = _context.RollingStocks.Where(r =>
                    r.OrganizationId == orgId &&
                    r.Type == catType &&
                    r.Scale == catScale &&
                    r.ReportingMark == string.Empty &&
                    r.RoadName == catRoadName &&
                    ((r.RoadNumber == catRn) || (r.RoadNumber == null && catRn == null)) &&
                    r.Id != rollingStock.Id &&
                    r.DeletedAt == null);
            }

            // Sorting oldest first by CreatedAt decides who becomes the parent below.
            var siblings = await catalogQuery
                .OrderBy(r => r.CreatedAt)
                .ToListAsync(cancellationToken);

            // With one sibling left, no group remains, so it is made a parent and its group is
            // cleared. With zero siblings, nothing changes.
            if (siblings.Count == 1)
            {
                // Sole remaining sibling — clear any duplicate flags on it.
                var sole = siblings[0];
                sole.MarkAsParent();
                sole.ClearDuplicateGroup();
                _logger.LogInformation(
                    "Cleared duplicate flag on sole remaining sibling {Id} after deletion of {DeletedId}",
                    sole.Id, rollingStock.Id);
            }
            else if (siblings.Count > 1)
            {
                // Multiple siblings remain — the first active one (oldest
                // first) becomes the parent, the rest are its duplicates.
                var newParent = siblings.FirstOrDefault(g => g.IsActive) ?? siblings.First();
                // The parent is the oldest active sibling, or the oldest overall if none is
                // active. For example, with A inactive and oldest, then B active, B becomes the
                // parent and A is marked as B's duplicate.
                newParent.MarkAsParent();

                // Every other remaining sibling is repointed at the new parent id.
                foreach (var sibling in siblings.Where(g => g.Id != newParent.Id))
                {
                    sibling.MarkAsDuplicate(newParent.Id);
                }
            }

            // These values are captured before Remove so the log text and activity entry can still
            // use them after deletion.
            var reportingMark = rollingStock.ReportingMark;
            var roadNumber = rollingStock.RoadNumber;
            var organizationId = rollingStock.OrganizationId;

            // Remove the rolling stock
            _context.RollingStocks.Remove(rollingStock);
            // One save commits the dependent removals, the flag changes and the deletion together.
            // The activity log runs only if this succeeds. Its description is trimmed, so a null
            // road number leaves no trailing space.
            await _context.SaveChangesAsync(cancellationToken);

            // Activity log
            await _activityLogService.LogAssetDeletedAsync(
                _currentUserService.UserId,
                organizationId,
                "RollingStock",
                request.Id,
                $"Deleted {reportingMark} {roadNumber}".Trim(),
                null,
                null,
                cancellationToken);

            _logger.LogInformation("Successfully deleted rolling stock {Id} ({ReportingMark})",
                request.Id, reportingMark);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting rolling stock {Id}", request.Id);
            // The bare throw keeps the original stack trace. Unlike the duplicate-group handlers,
            // failure here surfaces as an exception, not a Result.
            throw;
        }
    }
}
