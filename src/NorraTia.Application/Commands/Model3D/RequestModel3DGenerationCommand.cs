/*
 * Queues 3D model generation for the current organization's rolling stock, failing early with a
 * result object (never an exception) at each gate. The handler checks for a tenant and user, then
 * for an active subscription at MediumFreight tier or above, then for a non-empty selection. It
 * then loads the selection scoped to the organization and excluding soft-deleted rows, and rejects
 * the whole request if any id is unmatched. Items that have photos in all six positions go into
 * one new batch and are marked pending; the rest are returned as skipped. One SaveChangesAsync
 * call commits the batch, its items and the status changes together.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Model3D;

/// <summary>
/// Command to request 3D model generation for selected rolling stock items.
/// Requires organization to have MediumFreight tier or higher subscription.
/// </summary>
public class RequestModel3DGenerationCommand : ICommand<RequestModel3DGenerationResult>, ITrackedCommand
{
    /// <summary>
    /// Fixed identifier required by ITrackedCommand; it is the same for every instance of this
    /// command.
    /// </summary>
    public string OperationCode => "MODEL3D_GENERATE";
    /// <summary>
    /// Duplicate ids make the handler's loaded count smaller than this list's count, so the whole
    /// request then fails as not found.
    /// </summary>
    public List<Guid> RollingStockIds { get; set; } = new();
}

/// <summary>
/// Result of the 3D model generation request
/// </summary>
public class RequestModel3DGenerationResult
{
    /// <summary>
    /// Success can be false while SkippedItems is filled, namely when no selected item had all six
    /// photos.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// Whether the user needs to upgrade their subscription
    /// </summary>
    public bool RequiresUpgrade { get; set; }
    
    /// <summary>
    /// The tier required for this action (if upgrade needed)
    /// </summary>
    public string? RequiredTier { get; set; }
    
    /// <summary>
    /// BatchId and ItemsQueued are set only on success; a successful result can still list skipped
    /// items when only some selected items qualified.
    /// </summary>
    public Guid? BatchId { get; set; }
    public int ItemsQueued { get; set; }
    public List<SkippedItem> SkippedItems { get; set; } = new();
}

/// <summary>
/// An item that passed the ownership check but lacked photos; Reason names the missing positions in
/// the order Left, Right, Top, Bottom, Front, Rear.
/// </summary>
public class SkippedItem
{
    public Guid RollingStockId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

public class RequestModel3DGenerationCommandHandler : ICommandHandler<RequestModel3DGenerationCommand, RequestModel3DGenerationResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<RequestModel3DGenerationCommandHandler> _logger;

    /// <summary>
    /// Compared with `&lt;` on the enum, so any tier whose underlying value is at least
    /// MediumFreight's passes.
    /// </summary>
    private const SubscriptionTier MinimumRequiredTier = SubscriptionTier.MediumFreight;

    public RequestModel3DGenerationCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ILogger<RequestModel3DGenerationCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<RequestModel3DGenerationResult> HandleAsync(
        RequestModel3DGenerationCommand command, 
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        var userId = _currentUserService.UserId;

        // An empty Guid from either service counts as unauthenticated, and the check runs before
        // any database access.
        if (organizationId == Guid.Empty || userId == Guid.Empty)
        {
            return new RequestModel3DGenerationResult
            {
                Success = false,
                ErrorMessage = "Authentication required"
            };
        }

        // Check subscription tier
        var subscription = await _context.OrganizationSubscriptions
            .AsNoTracking()
            .Include(s => s.Plan)
            .FirstOrDefaultAsync(s => 
                s.OrganizationId == organizationId && 
                s.Status == SubscriptionStatus.Active, 
                cancellationToken);

        // With no active subscription the caller gets the same upgrade response as for a low tier,
        // but nothing is logged.
        if (subscription == null)
        {
            return new RequestModel3DGenerationResult
            {
                Success = false,
                RequiresUpgrade = true,
                RequiredTier = MinimumRequiredTier.ToString(),
                ErrorMessage = "Active subscription required for 3D model generation"
            };
        }

        // Plan is loaded through Include on the subscription query, so its Tier is available here
        // without another query.
        if (subscription.Plan.Tier < MinimumRequiredTier)
        {
            _logger.LogInformation(
                "User {UserId} attempted 3D generation with tier {CurrentTier}, requires {RequiredTier}",
                userId, subscription.Plan.Tier, MinimumRequiredTier);
            
            return new RequestModel3DGenerationResult
            {
                Success = false,
                RequiresUpgrade = true,
                RequiredTier = MinimumRequiredTier.ToString(),
                ErrorMessage = $"3D model generation requires {MinimumRequiredTier} plan or higher. " +
                               $"Your current plan is {subscription.Plan.Tier}."
            };
        }

        // Validate we have items to process
        if (command.RollingStockIds.Count == 0)
        {
            // This check runs only after the subscription gates, so a low-tier organization gets
            // the upgrade response even for an empty selection.
            return new RequestModel3DGenerationResult
            {
                Success = false,
                ErrorMessage = "Please select at least one item to generate a 3D model for"
            };
        }

        // Load all requested rolling stock
        var rollingStocks = await _context.RollingStocks
            .Where(rs => command.RollingStockIds.Contains(rs.Id) && 
                        rs.OrganizationId == organizationId &&
                        rs.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // For example, three ids where one belongs to another organization load only two rows, and
        // then nothing is queued.
        if (rollingStocks.Count != command.RollingStockIds.Count)
        {
            return new RequestModel3DGenerationResult
            {
                Success = false,
                ErrorMessage = "Some selected items were not found or don't belong to your organization"
            };
        }

        // Check for required photos on each item
        var skippedItems = new List<SkippedItem>();
        // The rolling stock rows are loaded without AsNoTracking, so SetModel3DPending later
        // changes tracked entities that SaveChangesAsync persists.
        var validItems = new List<Domain.Entities.RollingStock>();

        foreach (var rs in rollingStocks)
        {
            // Runs one photo query per loaded item and fetches only the positions of that item's
            // non-deleted photos.
            var photoPositions = await _context.Photos
                .AsNoTracking()
                .Where(p => p.EntityId == rs.Id && 
                           p.EntityType == "RollingStock" && 
                           p.DeletedAt == null)
                .Select(p => p.Position)
                .ToListAsync(cancellationToken);

            var hasLeft = photoPositions.Contains(PhotoPosition.Left);
            var hasRight = photoPositions.Contains(PhotoPosition.Right);
            var hasTop = photoPositions.Contains(PhotoPosition.Top);
            var hasBottom = photoPositions.Contains(PhotoPosition.Bottom);
            var hasFront = photoPositions.Contains(PhotoPosition.Front);
            var hasRear = photoPositions.Contains(PhotoPosition.Rear);

            // All six positions are required; extra or repeated photos for a position have no
            // effect.
            if (hasLeft && hasRight && hasTop && hasBottom && hasFront && hasRear)
            {
                validItems.Add(rs);
            }
            else
            {
                // For example, an item with only Left and Front photos gets the Reason "Missing
                // photos: Right, Top, Bottom, Rear".
                var missing = new List<string>();
                if (!hasLeft) missing.Add("Left");
                if (!hasRight) missing.Add("Right");
                if (!hasTop) missing.Add("Top");
                if (!hasBottom) missing.Add("Bottom");
                if (!hasFront) missing.Add("Front");
                if (!hasRear) missing.Add("Rear");

                skippedItems.Add(new SkippedItem
                {
                    RollingStockId = rs.Id,
                    Name = rs.Name,
                    Reason = $"Missing photos: {string.Join(", ", missing)}"
                });
            }
        }

        // When every item is skipped, no batch is created and nothing is saved.
        if (validItems.Count == 0)
        {
            return new RequestModel3DGenerationResult
            {
                Success = false,
                ErrorMessage = "None of the selected items have all 6 required photos (Left, Right, Top, Bottom, Front, Rear)",
                SkippedItems = skippedItems
            };
        }

        // Create batch and queue items
        var batch = Model3DGenerationBatch.Create(organizationId, userId, validItems.Count);
        _context.Model3DGenerationBatches.Add(batch);

        foreach (var rs in validItems)
        {
            // batch.Id is read before SaveChangesAsync, so each item is linked using the id that
            // Model3DGenerationBatch.Create produced.
            var batchItem = Model3DGenerationBatchItem.Create(batch.Id, rs.Id);
            _context.Model3DGenerationBatchItems.Add(batchItem);
            
            // Update status to pending
            rs.SetModel3DPending();
        }

        // A single save commits the batch, all its items and the pending status changes together.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Created 3D generation batch {BatchId} with {ItemCount} items for organization {OrganizationId}",
            batch.Id, validItems.Count, organizationId);

        return new RequestModel3DGenerationResult
        {
            Success = true,
            BatchId = batch.Id,
            ItemsQueued = validItems.Count,
            SkippedItems = skippedItems
        };
    }
}
