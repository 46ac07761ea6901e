/*
 * Creates a pending request that offers one rolling stock item from the caller's organization to
 * another user's organization, then notifies that user. HandleAsync runs a fixed chain of guards
 * and returns a failure result at the first one that fails: authenticated user, active
 * organization, item owned by that organization, no pending request for the item, recipient found
 * by email, recipient not the sender, and recipient holding a non-deleted membership in a
 * different organization. Only after all guards pass does it save the request and then send the
 * notification. Any exception becomes a result with IsSuccess false.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Transfers;

/// <summary>
/// Command handler for initiating a transfer request for a rolling stock item.
/// Sends transfer to recipient's home (primary, active) organization.
/// </summary>
public class InitiateTransferCommandHandler : ICommandHandler<InitiateTransferCommand, InitiateTransferResult>
{
    /// <summary>
    /// Supplies the rolling stock, transfer request and user sets, and persists the new request.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Provides the sender's user id, active organization and display name.
    /// </summary>
    private readonly ICurrentUserService _currentUserService;
    /// <summary>
    /// Sends the in-app notification to the recipient, after the request has been saved.
    /// </summary>
    private readonly INotificationService _notificationService;
    private readonly ILogger<InitiateTransferCommandHandler> _logger;

    public InitiateTransferCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        INotificationService notificationService,
        ILogger<InitiateTransferCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _notificationService = notificationService;
        _logger = logger;
    }

    public async Task<InitiateTransferResult> HandleAsync(
        InitiateTransferCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var senderUserId = _currentUserService.UserId;
            // Guid.Empty means no authenticated user, so this is checked before any query runs.
            if (senderUserId == Guid.Empty)
            {
                return new InitiateTransferResult
                {
                    IsSuccess = false,
                    ErrorMessage = "You must be authenticated to transfer items"
                };
            }

            var senderOrgId = _currentUserService.OrganizationId;
            // Guid.Empty here means the user has no active organization. The ownership check below
            // filters on this id.
            if (senderOrgId == Guid.Empty)
            {
                return new InitiateTransferResult
                {
                    IsSuccess = false,
                    ErrorMessage = "No active organization found"
                };
            }

            // Verify the rolling stock item exists and belongs to the sender's organization
            var rollingStock = await _context.RollingStocks
                .FirstOrDefaultAsync(r => r.Id == command.RollingStockId &&
                                          r.OrganizationId == senderOrgId, cancellationToken);

            // The result is null both when the id does not exist and when the item belongs to
            // another organization, and both cases get the same message.
            if (rollingStock is null)
            {
                return new InitiateTransferResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Item not found or does not belong to your organization"
                };
            }

            // Check if there's already a pending transfer request for this item
            var existingRequest = await _context.TransferRequests
                .AnyAsync(t => t.RollingStockId == command.RollingStockId &&
                               t.Status == Domain.Entities.TransferRequestStatus.Pending &&
                               t.DeletedAt == null, cancellationToken);

            // Only a Pending, non-deleted request blocks a new one. Requests in any other status
            // for the same item do not.
            if (existingRequest)
            {
                return new InitiateTransferResult
                {
                    IsSuccess = false,
                    ErrorMessage = "This item already has a pending transfer request. Cancel it first before creating a new one."
                };
            }

            // Find the recipient user and their home (primary, active) organization
            var recipientUser = await _context.Users
                .Include(u => u.Memberships)
                    .ThenInclude(m => m.Organization)
                .FirstOrDefaultAsync(u => u.Email == command.RecipientEmail.Trim().ToLowerInvariant(), cancellationToken);

            if (recipientUser is null)
            {
                return new InitiateTransferResult
                {
                    IsSuccess = false,
                    ErrorMessage = "No user found with that email address. The recipient must have a NorraTia account."
                };
            }

            // The comparison is by user id, so this rejects only sending to oneself.
            if (recipientUser.Id == senderUserId)
            {
                return new InitiateTransferResult
                {
                    IsSuccess = false,
                    ErrorMessage = "You cannot transfer an item to yourself"
                };
            }

            // Find recipient's home organization (IsHomeOrganization flag, active)
            var recipientHomeOrg = recipientUser.Memberships
                .Where(m => m.DeletedAt == null)
                .OrderByDescending(m => m.IsHomeOrganization)
                .ThenByDescending(m => m.IsPrimary)
                .FirstOrDefault();

            // Non-deleted memberships are sorted with IsHomeOrganization true first, then
            // IsPrimary true first, and the first one is taken. For example, with A (home false,
            // primary true) and B (home true, primary false), B is chosen. When no membership has
            // either flag, the first in the loaded order wins. The result is null only if the user
            // has no non-deleted membership.
            if (recipientHomeOrg is null)
            {
                return new InitiateTransferResult
                {
                    IsSuccess = false,
                    ErrorMessage = "The recipient does not have an active organization to receive items"
                };
            }

            // Don't allow transferring to your own organization (use reassign for internal moves)
            if (recipientHomeOrg.OrganizationId == senderOrgId)
            {
                // Only the selected membership's organization is compared with the sender's.
                return new InitiateTransferResult
                {
                    IsSuccess = false,
                    ErrorMessage = "The recipient is in the same organization. Items are already shared within an organization."
                };
            }

            // Create the transfer request
            var transferRequest = Domain.Entities.TransferRequest.Create(
                rollingStockId: command.RollingStockId,
                senderOrganizationId: senderOrgId,
                senderUserId: senderUserId,
                recipientOrganizationId: recipientHomeOrg.OrganizationId,
                recipientUserId: recipientUser.Id,
                transferType: command.TransferType,
                itemName: rollingStock.Name,
                itemDescription: $"{rollingStock.RoadName} {rollingStock.RoadNumber} - {rollingStock.Manufacturer}",
                message: command.Message,
                notes: command.Notes,
                30
            );

            // The request is saved before the notification goes out, so the notification can
            // reference transferRequest.Id.
            transferRequest.CreatedBy = senderUserId.ToString();
            _context.TransferRequests.Add(transferRequest);
            await _context.SaveChangesAsync(cancellationToken);

            // Send in-app notification to the recipient
            var senderName = _currentUserService.DisplayName;
            // Maps the transfer type to the verb used in the notification text. Any value not
            // listed falls back to "transfer", the same as Transfer.
            var transferTypeAction = command.TransferType switch
            {
                Domain.Entities.TransferType.Gift => "gift",
                Domain.Entities.TransferType.Trade => "trade",
                Domain.Entities.TransferType.Transfer => "transfer",
                _ => "transfer"
            };

            // With the display name "Modeller", type Gift, item "Boxcar" and an empty Message, the
            // title is "Item gift from Modeller" and the body is "Modeller wants to gift "Boxcar"
            // to you." A non-empty Message appends " Message: " followed by its text.
            await _notificationService.SendUserNotificationAsync(
                userId: recipientUser.Id,
                senderId: senderUserId,
                title: $"Item {transferTypeAction} from {senderName}",
                message: $"{senderName} wants to {transferTypeAction} \"{rollingStock.Name}\" to you." +
                         (string.IsNullOrEmpty(command.Message) ? "" : $" Message: {command.Message}"),
                type: Domain.Enums.NotificationType.TransferRequest,
                entityType: "TransferRequest",
                entityId: transferRequest.Id,
                cancellationToken: cancellationToken
            );

            // Logged only after both the save and the notification have completed.
            _logger.LogInformation(
                "Transfer request {TransferRequestId} created: {ItemName} from org {SenderOrgId} to org {RecipientOrgId} (type: {TransferType})",
                transferRequest.Id, rollingStock.Name, senderOrgId, recipientHomeOrg.OrganizationId, command.TransferType);

            // RecipientName falls back to the email when DisplayName is null.
            return new InitiateTransferResult
            {
                IsSuccess = true,
                TransferRequestId = transferRequest.Id,
                RecipientName = recipientUser.DisplayName ?? recipientUser.Email
            };
        }
        catch (Exception ex)
        {
            // This also catches an exception from the notification call, which runs after the
            // save. In that case the saved request remains pending while the result reports
            // failure.
            _logger.LogError(ex, "Error initiating transfer for item {RollingStockId}", command.RollingStockId);
            return new InitiateTransferResult
            {
                IsSuccess = false,
                ErrorMessage = "An unexpected error occurred while initiating the transfer"
            };
        }
    }
}
