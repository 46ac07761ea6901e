/*
 * Turns off a user's push subscription, found by the same user and endpoint pair the register
 * handler matches on. The row is not removed: Deactivate marks it and SaveChangesAsync persists
 * that, so a later registration of the same endpoint reactivates this record.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PushNotifications;

public class UnregisterPushSubscriptionCommand : ICommand<UnregisterPushSubscriptionResult>
{
    public Guid UserId { get; set; }
    public string Endpoint { get; set; } = string.Empty;
}

public class UnregisterPushSubscriptionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class UnregisterPushSubscriptionCommandHandler : ICommandHandler<UnregisterPushSubscriptionCommand, UnregisterPushSubscriptionResult>
{
    private readonly IApplicationDbContext _context;

    public UnregisterPushSubscriptionCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<UnregisterPushSubscriptionResult> HandleAsync(UnregisterPushSubscriptionCommand command, CancellationToken cancellationToken = default)
    {
        var subscription = await _context.PushSubscriptions
            .FirstOrDefaultAsync(s => s.UserId == command.UserId && s.Endpoint == command.Endpoint, cancellationToken);

        // A pair with no row yields Success false with a message rather than an exception, and
        // nothing is saved on this path.
        if (subscription == null)
        {
            return new UnregisterPushSubscriptionResult
            {
                Success = false,
                ErrorMessage = "Subscription not found"
            };
        }

        subscription.Deactivate();
        await _context.SaveChangesAsync(cancellationToken);

        return new UnregisterPushSubscriptionResult
        {
            Success = true
        };
    }
}
