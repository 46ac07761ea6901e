/*
 * Cancels a pending transfer request for its sender and tells the recipient. The handler takes the
 * caller from the current user service and loads the request, skipping soft-deleted rows. It then
 * checks, in order, that the caller is authenticated, that the request exists, that the caller is
 * its sender and that it is still Pending, and returns a failure message at the first check that
 * fails. On success it calls the entity's Cancel, saves, notifies the recipient and logs. Any
 * exception is logged and returned as a generic failure result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Transfers;

/// <summary>
/// Carries only the request id; who is cancelling comes from the current user service, never from
/// the command.
/// </summary>
public class CancelTransferCommand : ICommand<CancelTransferResult>
{
    public Guid TransferRequestId { get; set; }
}

/// <summary>
/// Every failure path in the handler sets ErrorMessage, and the success path leaves it null.
/// </summary>
public class CancelTransferResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
}

public class CancelTransferCommandHandler : ICommandHandler<CancelTransferCommand, CancelTransferResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly INotificationService _notificationService;
    private readonly ILogger<CancelTransferCommandHandler> _logger;

    public CancelTransferCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        INotificationService notificationService,
        ILogger<CancelTransferCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _notificationService = notificationService;
        _logger = logger;
    }

    public async Task<CancelTransferResult> HandleAsync(CancelTransferCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var userId = _currentUserService.UserId;
            // An empty Guid is how an unauthenticated caller shows up here.
            if (userId == Guid.Empty)
            {
                return new CancelTransferResult { IsSuccess = false, ErrorMessage = "You must be authenticated to cancel transfers" };
            }

            // Soft-deleted requests match nothing and so report "not found".
            var transferRequest = await _context.TransferRequests
                .FirstOrDefaultAsync(t => t.Id == command.TransferRequestId && t.DeletedAt == null, cancellationToken);

            if (transferRequest == null)
            {
                return new CancelTransferResult { IsSuccess = false, ErrorMessage = "Transfer request not found" };
            }

            // The recipient or any other user gets this failure even though the request exists.
            if (transferRequest.SenderUserId != userId)
            {
                return new CancelTransferResult { IsSuccess = false, ErrorMessage = "Only the sender can cancel a transfer request" };
            }

            // The message names the current enum value, so a request in any non-Pending state is
            // reported by its status name.
            if (transferRequest.Status != TransferRequestStatus.Pending)
            {
                return new CancelTransferResult { IsSuccess = false, ErrorMessage = $"Cannot cancel a transfer request with status '{transferRequest.Status}'" };
            }

            transferRequest.Cancel();
            // The cancellation is stored before the notification is sent, so an exception from the
            // notification call reaches the catch after the change is already saved.
            await _context.SaveChangesAsync(cancellationToken);

            // Notify the recipient that the transfer has been cancelled.
            var senderName = _currentUserService.DisplayName;
            // If DisplayName is null, interpolation inserts an empty string. The entity type and
            // id tie the notification back to this request.
            await _notificationService.SendUserNotificationAsync(
                userId: transferRequest.RecipientUserId,
                senderId: userId,
                title: "Transfer cancelled",
                message: $"{senderName} cancelled the transfer of \"{transferRequest.ItemName}\".",
                type: Domain.Enums.NotificationType.SharedObjectUpdate,
                entityType: "TransferRequest",
                entityId: transferRequest.Id,
                cancellationToken: cancellationToken);

            _logger.LogInformation("Transfer request {TransferRequestId} cancelled by sender {UserId}", transferRequest.Id, userId);

            return new CancelTransferResult { IsSuccess = true };
        }
        catch (Exception ex)
        {
            // Logs the command's id, because transferRequest may not have been loaded when the
            // exception was thrown.
            _logger.LogError(ex, "Error cancelling transfer request {TransferRequestId}", command.TransferRequestId);
            return new CancelTransferResult { IsSuccess = false, ErrorMessage = "An unexpected error occurred while cancelling the transfer" };
        }
    }
}
