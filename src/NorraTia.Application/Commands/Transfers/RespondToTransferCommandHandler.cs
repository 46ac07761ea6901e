using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Transfers;

/// <summary>
/// Command to accept or decline a transfer request.
/// </summary>
public class RespondToTransferCommand : ICommand<RespondToTransferResult>
{
    /// <summary>
    /// The ID of the transfer request being responded to.
    /// </summary>
    public Guid TransferRequestId { get; set; }

    /// <summary>
    /// True to accept the transfer, false to decline.
    /// </summary>
    public bool Accept { get; set; }

    /// <summary>
    /// Optional reason for declining the transfer.
    /// </summary>
    public string? DeclineReason { get; set; }
}

/// <summary>
/// Result of responding to a transfer request.
/// </summary>
public class RespondToTransferResult
{
    /// <summary>
    /// Whether the response was processed successfully.
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// The name of the item that was transferred or declined.
    /// </summary>
    public string? ItemName { get; set; }

    /// <summary>
    /// The name of the sender.
    /// </summary>
    public string? SenderName { get; set; }

    /// <summary>
    /// Error message if the operation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for responding to a transfer request (accept or decline).
/// </summary>
public class RespondToTransferCommandHandler : ICommandHandler<RespondToTransferCommand, RespondToTransferResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly INotificationService _notificationService;
    private readonly ILogger<RespondToTransferCommandHandler> _logger;

    public RespondToTransferCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        INotificationService notificationService,
        ILogger<RespondToTransferCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _notificationService = notificationService;
        _logger = logger;
    }

    public async Task<RespondToTransferResult> HandleAsync(
        RespondToTransferCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var respondingUserId = _currentUserService.UserId;
            if (respondingUserId == Guid.Empty)
            {
                return new RespondToTransferResult { IsSuccess = false, ErrorMessage = "You must be authenticated to respond to transfers" };
            }

            // This organization ID is read but never used for the check below; authorization rests
            // on membership in the request's recipient organization.
            var respondingOrgId = _currentUserService.OrganizationId;

            // Load transfer request with related data; it is held under the sender's tenant, so
            // the filters are bypassed and the recipient membership check below decides.
            var transferRequest = await _context.TransferRequests
                .IgnoreQueryFilters()
                .Include(t => t.RollingStock)
                .FirstOrDefaultAsync(t => t.Id == command.TransferRequestId && t.DeletedAt == null, cancellationToken);

            if (transferRequest is null)
            {
                return new RespondToTransferResult { IsSuccess = false, ErrorMessage = "Transfer request not found" };
            }

            // Verify the user belongs to the recipient organization
            var recipientUserIsInRecipientOrg = await _context.OrganizationMemberships
                .AnyAsync(m => m.UserId == respondingUserId &&
                               m.OrganizationId == transferRequest.RecipientOrganizationId &&
                               m.DeletedAt == null, cancellationToken);

            if (!recipientUserIsInRecipientOrg)
            {
                return new RespondToTransferResult
                {
                    IsSuccess = false,
                    ErrorMessage = "You are not authorized to respond to this transfer request"
                };
            }

            // Verify the request is still actionable
            if (!transferRequest.IsActionable)
            {
                return new RespondToTransferResult
                {
                    IsSuccess = false,
                    ErrorMessage = $"This transfer request is no longer pending (status: {transferRequest.Status})"
                };
            }

            if (command.Accept)
            {
                return await AcceptTransferAsync(transferRequest, respondingUserId, cancellationToken);
            }
            else
            {
                return await DeclineTransferAsync(transferRequest, respondingUserId, command.DeclineReason, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error responding to transfer request {TransferRequestId}", command.TransferRequestId);
            return new RespondToTransferResult
            {
                IsSuccess = false,
                ErrorMessage = "An unexpected error occurred while processing the transfer response"
            };
        }
    }

    private async Task<RespondToTransferResult> AcceptTransferAsync(
        Domain.Entities.TransferRequest transferRequest,
        Guid respondingUserId,
        CancellationToken cancellationToken)
    {
        // Verify the rolling stock item still exists and belongs to the sender's organization
        var rollingStock = await _context.RollingStocks
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(r => r.Id == transferRequest.RollingStockId && r.DeletedAt == null &&
                                      r.OrganizationId == transferRequest.SenderOrganizationId, cancellationToken);

        if (rollingStock is null)
        {
            return new RespondToTransferResult
            {
                IsSuccess = false,
                ErrorMessage = "The item is no longer available for transfer (it may have been moved or deleted)"
            };
        }

        // Count the items already held by the recipient organization
        await _context.RollingStocks
            .CountAsync(r => r.OrganizationId == transferRequest.RecipientOrganizationId && r.DeletedAt == null, cancellationToken);

        // Use a transaction for atomicity
        await _context.ExecuteInTransactionAsync(async ct =>
        {
            // Accept the transfer request
            transferRequest.Accept(respondingUserId);

            // Create ownership history record
            var ownershipHistory = Domain.Entities.OwnershipHistory.CreateTransfer(
                rollingStockId: rollingStock.Id,
                previousOrganizationId: transferRequest.SenderOrganizationId,
                newOrganizationId: transferRequest.RecipientOrganizationId,
                initiatedByUserId: transferRequest.SenderUserId,
                eventType: transferRequest.TransferType switch
                {
                    Domain.Entities.TransferType.Gift => Domain.Enums.OwnershipEventType.Gifted,
                    Domain.Entities.TransferType.Trade => Domain.Enums.OwnershipEventType.Transferred,
                    _ => Domain.Enums.OwnershipEventType.Transferred
                },
                acquisitionMethod: transferRequest.TransferType switch
                {
                    Domain.Entities.TransferType.Gift => Domain.Enums.AcquisitionMethod.Gift,
                    Domain.Entities.TransferType.Trade => Domain.Enums.AcquisitionMethod.TradeIn,
                    _ => Domain.Enums.AcquisitionMethod.Other
                },
                notes: transferRequest.Notes
            );
            // The history row is attributed to the responding user, while initiatedByUserId above
            // records the sender.
            ownershipHistory.CreatedBy = respondingUserId.ToString();
            _context.OwnershipHistories.Add(ownershipHistory);

            // Transfer ownership of the rolling stock item
            // Container assignment stays as-is (the recipient can reassign it)
            rollingStock.TransferOwnership(transferRequest.RecipientOrganizationId);
            rollingStock.UpdatedBy = respondingUserId.ToString();

            await _context.SaveChangesAsync(ct);
        }, cancellationToken);

        // Send acceptance notification to sender
        var recipientName = _currentUserService.DisplayName;
        await _notificationService.SendUserNotificationAsync(
            userId: transferRequest.SenderUserId,
            senderId: respondingUserId,
            title: "Transfer accepted",
            message: $"{recipientName} accepted your transfer of \"{transferRequest.ItemName}\".",
            type: Domain.Enums.NotificationType.TransferResponse,
            entityType: "TransferRequest",
            entityId: transferRequest.Id,
            cancellationToken: cancellationToken
        );

        _logger.LogInformation(
            "Transfer request {TransferRequestId} accepted: {ItemName} transferred from org {SenderOrgId} to org {RecipientOrgId}",
            transferRequest.Id, transferRequest.ItemName, transferRequest.SenderOrganizationId, transferRequest.RecipientOrganizationId);

        return new RespondToTransferResult
        {
            IsSuccess = true,
            ItemName = transferRequest.ItemName
        };
    }

    private async Task<RespondToTransferResult> DeclineTransferAsync(
        Domain.Entities.TransferRequest transferRequest,
        Guid respondingUserId,
        string? declineReason,
        CancellationToken cancellationToken)
    {
        // Decline needs no transaction because only the request row changes.
        transferRequest.Decline(respondingUserId, declineReason);

        await _context.SaveChangesAsync(cancellationToken);

        // Notify the sender
        var recipientName = _currentUserService.DisplayName;
        // A null or empty reason adds nothing to the message; the log shows "none".
        var reasonText = string.IsNullOrEmpty(declineReason) ? "" : $" Reason: {declineReason}";
        await _notificationService.SendUserNotificationAsync(
            userId: transferRequest.SenderUserId,
            senderId: respondingUserId,
            title: "Transfer declined",
            message: $"{recipientName} declined your transfer of \"{transferRequest.ItemName}\".{reasonText}",
            type: Domain.Enums.NotificationType.TransferResponse,
            entityType: "TransferRequest",
            entityId: transferRequest.Id,
            cancellationToken: cancellationToken
        );

        _logger.LogInformation(
            "Transfer request {TransferRequestId} declined: {ItemName} (reason: {DeclineReason})",
            transferRequest.Id, transferRequest.ItemName, declineReason ?? "none");

        return new RespondToTransferResult
        {
            IsSuccess = true,
            ItemName = transferRequest.ItemName
        };
    }
}
