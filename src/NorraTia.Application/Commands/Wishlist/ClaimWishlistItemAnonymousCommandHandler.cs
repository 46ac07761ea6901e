/*
 * Handles a claim on a shared wishlist item by someone who is not signed in. It checks the
 * claimer's name, then finds the wishlist by its share slug and the item within that wishlist,
 * refuses items already claimed, records the claim and saves it, then tells the organization's
 * owners and admins. Expected refusals come back as a successful Result whose payload has Success
 * = false and a message. Only unexpected exceptions become a failed Result. A failed notification
 * is logged and swallowed, so a saved claim is still reported as successful.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Wishlist;

public class ClaimWishlistItemAnonymousCommandHandler : ICommandHandler<ClaimWishlistItemAnonymousCommand, Common.Result<ClaimWishlistItemAnonymousResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly Interfaces.INotificationService _notificationService;
    private readonly ILogger<ClaimWishlistItemAnonymousCommandHandler> _logger;

    public ClaimWishlistItemAnonymousCommandHandler(
        IApplicationDbContext context,
        Interfaces.INotificationService notificationService,
        ILogger<ClaimWishlistItemAnonymousCommandHandler> logger)
    {
        _context = context;
        _notificationService = notificationService;
        _logger = logger;
    }

    /// <summary>
    /// There are two layers of outcome. The outer Result fails only for unexpected exceptions,
    /// while business refusals succeed at that level and carry Success = false plus an ErrorMessage
    /// inside the payload.
    /// </summary>
    public async Task<Common.Result<ClaimWishlistItemAnonymousResult>> HandleAsync(ClaimWishlistItemAnonymousCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Validate input
            if (string.IsNullOrWhiteSpace(command.ClaimerName))
            {
                // IsNullOrWhiteSpace rejects null, empty and blank names alike, for example "   ".
                // No database query runs in that case.
                return Common.Result<ClaimWishlistItemAnonymousResult>.Success(new ClaimWishlistItemAnonymousResult
                {
                    Success = false,
                    ErrorMessage = "Your name is required to claim an item"
                });
            }

            // Find wishlist by share slug (ignore query filters for anonymous access)
            var wishlist = await _context.Wishlists
                .IgnoreQueryFilters()
                .Where(w => w.ShareSlug == command.ShareSlug
                    && w.IsPublic
                    && w.AllowClaiming
                    && w.DeletedAt == null)
                .Select(w => new { w.Id, w.Name, w.OrganizationId })
                .FirstOrDefaultAsync(cancellationToken);

            // A null here covers several cases: the slug did not match, or the wishlist is
            // private, has claiming turned off, or is soft-deleted. All of them share one message,
            // so the caller cannot tell them apart.
            if (wishlist == null)
            {
                _logger.LogWarning("Anonymous claim failed: wishlist not found or claiming disabled for slug {Slug}", command.ShareSlug);
                return Common.Result<ClaimWishlistItemAnonymousResult>.Success(new ClaimWishlistItemAnonymousResult
                {
                    Success = false,
                    ErrorMessage = "Wishlist not found or claiming is not enabled"
                });
            }

            // Find item (ignore query filters for anonymous access)
            var item = await _context.WishlistItems
                .IgnoreQueryFilters()
                .Where(w => w.Id == command.WishlistItemId && w.WishlistId == wishlist.Id && w.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            // The item query also requires WishlistId to equal the wishlist found by slug. An item
            // id that belongs to another wishlist is therefore reported as not found, even if the
            // id exists.
            if (item == null)
            {
                return Common.Result<ClaimWishlistItemAnonymousResult>.Success(new ClaimWishlistItemAnonymousResult
                {
                    Success = false,
                    ErrorMessage = "Item not found in this wishlist"
                });
            }

            // Checking IsClaimed before calling ClaimAnonymously gives an already-claimed item a
            // specific message instead of whatever the entity call would do.
            if (item.IsClaimed)
            {
                return Common.Result<ClaimWishlistItemAnonymousResult>.Success(new ClaimWishlistItemAnonymousResult
                {
                    Success = false,
                    ErrorMessage = "This item has already been claimed by someone else"
                });
            }

            // Claim the item anonymously
            item.ClaimAnonymously(command.ClaimerName, command.ClaimerEmail);
            // The claim is saved before any notification is attempted. Because
            // NotifyWishlistOwnerAsync catches its own errors, a notification problem cannot undo
            // or hide a stored claim.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Item {ItemId} claimed anonymously by {ClaimerName} for wishlist {WishlistId}",
                command.WishlistItemId, command.ClaimerName, wishlist.Id);

            // Notify wishlist owner
            await NotifyWishlistOwnerAsync(wishlist.OrganizationId, wishlist.Name, item.Name, command.ClaimerName, cancellationToken);

            return Common.Result<ClaimWishlistItemAnonymousResult>.Success(new ClaimWishlistItemAnonymousResult
            {
                Success = true,
                ItemName = item.Name
            });
        }
        catch (InvalidOperationException ex)
        {
            // Any InvalidOperationException raised inside the try block has its message passed
            // back as a business refusal. This catch must stay ahead of the general Exception
            // catch, or it would never be reached.
            return Common.Result<ClaimWishlistItemAnonymousResult>.Success(new ClaimWishlistItemAnonymousResult
            {
                Success = false,
                ErrorMessage = ex.Message
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error claiming wishlist item anonymously");
            // Any other exception is logged with its stack trace and turned into a failed Result
            // whose text includes the exception message.
            return Common.Result<ClaimWishlistItemAnonymousResult>.Failure($"Failed to claim item: {ex.Message}");
        }
    }

    /// <summary>
    /// Recipients are every non-deleted membership with the Owner or Admin role in the wishlist's
    /// organization. Query filters are ignored because this runs for an anonymous caller.
    /// </summary>
    private async Task NotifyWishlistOwnerAsync(Guid organizationId, string wishlistName, string itemName, string claimerName, CancellationToken cancellationToken)
    {
        try
        {
            var ownerUserIds = await _context.OrganizationMemberships
                .IgnoreQueryFilters()
                .Where(m => m.OrganizationId == organizationId
                    && m.DeletedAt == null
                    && (m.Role == OrganizationRole.Owner || m.Role == OrganizationRole.Admin))
                .Select(m => m.UserId)
                .ToListAsync(cancellationToken);

            // With no matching memberships, the method logs a warning and returns without calling
            // the notification service.
            if (!ownerUserIds.Any())
            {
                _logger.LogWarning("No owners found for organization {OrgId} to notify about wishlist claim", organizationId);
                return;
            }

            var title = "🎁 Wishlist Item Claimed!";
            var message = $"{claimerName} has claimed \"{itemName}\" from your \"{wishlistName}\" wishlist.";

            // All recipients are sent one bulk call with the same title and message, typed as
            // Info.
            await _notificationService.SendBulkNotificationAsync(
                ownerUserIds,
                title,
                message,
                NotificationType.Info,
                cancellationToken);

            _logger.LogInformation("Sent claim notification to {Count} owner(s) for org {OrgId}",
                ownerUserIds.Count, organizationId);
        }
        catch (Exception ex)
        {
            // Errors are logged here and not rethrown, so HandleAsync continues and returns
            // Success = true.
            _logger.LogError(ex, "Failed to send claim notification for org {OrgId}", organizationId);
        }
    }
}
