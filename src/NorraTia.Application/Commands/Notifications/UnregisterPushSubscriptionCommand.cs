/*
 * Deactivates one push subscription for a user. The handler rejects empty ids and loads the
 * subscription only if it matches both the subscription id and the user id and is not
 * soft-deleted. It calls Deactivate and saves only when the subscription is still active. An
 * already inactive subscription returns success without a write, so repeating the call yields the
 * same result. Exceptions are logged and turned into a failed Result.
 */
using NorraTia.Application.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Notifications;

/// <summary>
/// Command to unregister (deactivate) a push subscription
/// </summary>
public class UnregisterPushSubscriptionCommand : ICommand<Result>
{
    public Guid UserId { get; set; }
    public Guid SubscriptionId { get; set; }
}

/// <summary>
/// Handler for unregistering push subscriptions
/// </summary>
public class UnregisterPushSubscriptionCommandHandler : ICommandHandler<UnregisterPushSubscriptionCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<UnregisterPushSubscriptionCommandHandler> _logger;

    public UnregisterPushSubscriptionCommandHandler(
        IApplicationDbContext context,
        ILogger<UnregisterPushSubscriptionCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result> HandleAsync(UnregisterPushSubscriptionCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Guid.Empty is the value of an unset Guid property, so these checks catch commands
            // whose ids were never filled.
            if (command.UserId == Guid.Empty)
            {
                return Result.Failure("User ID is required");
            }

            if (command.SubscriptionId == Guid.Empty)
            {
                return Result.Failure("Subscription ID is required");
            }

            // Find the subscription
            var subscription = await _context.PushSubscriptions
                .FirstOrDefaultAsync(s =>
                    s.Id == command.SubscriptionId &&
                    s.UserId == command.UserId &&
                    s.DeletedAt == null,
                    cancellationToken);

            // Matching on UserId as well means a subscription id belonging to another user is
            // reported as not found.
            if (subscription == null)
            {
                _logger.LogWarning(
                    "Push subscription {SubscriptionId} not found for user {UserId}",
                    command.SubscriptionId,
                    command.UserId);
                return Result.Failure("Push subscription not found");
            }

            // Deactivate the subscription (soft delete)
            if (!subscription.IsActive)
            {
                // An already inactive subscription returns success without calling Deactivate or
                // saving.
                _logger.LogInformation(
                    "Push subscription {SubscriptionId} is already deactivated",
                    command.SubscriptionId);
                return Result.Success();
            }

            // Deactivate changes the loaded entity; the save on the next line persists it.
            subscription.Deactivate();

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Deactivated push subscription {SubscriptionId} for user {UserId}",
                subscription.Id,
                command.UserId);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error unregistering push subscription {SubscriptionId} for user {UserId}",
                command.SubscriptionId,
                command.UserId);
            return Result.Failure("An error occurred while unregistering push subscription");
        }
    }
}
