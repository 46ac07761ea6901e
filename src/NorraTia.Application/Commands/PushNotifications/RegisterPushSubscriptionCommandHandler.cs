/*
 * Registers a browser push subscription for a user as an upsert keyed on the user and endpoint
 * pair. The handler looks up an existing row for that pair. If it finds one, it replaces the keys
 * and reactivates it; otherwise it builds a new entity through PushSubscription.Create and adds
 * it. Either path commits with a single SaveChangesAsync and returns the subscription id with
 * Success set to true.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PushNotifications;

/// <summary>
/// Carries the endpoint and its P256dh and Auth keys; DeviceType and BrowserName are read only when
/// a new subscription is created, never when an existing one is updated.
/// </summary>
public class RegisterPushSubscriptionCommand : ICommand<RegisterPushSubscriptionResult>
{
    public Guid UserId { get; set; }
    public string Endpoint { get; set; } = string.Empty;
    public string P256dh { get; set; } = string.Empty;
    public string Auth { get; set; } = string.Empty;
    public string? DeviceType { get; set; }
    public string? BrowserName { get; set; }
}

public class RegisterPushSubscriptionResult
{
    public bool Success { get; set; }
    public Guid SubscriptionId { get; set; }
    public string? ErrorMessage { get; set; }
}

public class RegisterPushSubscriptionCommandHandler : ICommandHandler<RegisterPushSubscriptionCommand, RegisterPushSubscriptionResult>
{
    private readonly IApplicationDbContext _context;

    public RegisterPushSubscriptionCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<RegisterPushSubscriptionResult> HandleAsync(RegisterPushSubscriptionCommand command, CancellationToken cancellationToken = default)
    {
        // Check if subscription already exists
        var existingSubscription = await _context.PushSubscriptions
            .FirstOrDefaultAsync(s => s.UserId == command.UserId && s.Endpoint == command.Endpoint, cancellationToken);

        // An endpoint that was unregistered is revived here: Reactivate undoes the Deactivate done
        // by the unregister handler, so subscribing the same endpoint again keeps its Id instead
        // of adding a second row for the pair.
        if (existingSubscription != null)
        {
            // Update existing subscription with new keys
            existingSubscription.UpdateKeys(command.P256dh, command.Auth);
            existingSubscription.Reactivate();
            await _context.SaveChangesAsync(cancellationToken);

            return new RegisterPushSubscriptionResult
            {
                Success = true,
                SubscriptionId = existingSubscription.Id
            };
        }

        // Create new subscription
        var subscription = PushSubscription.Create(
            command.UserId,
            command.Endpoint,
            command.P256dh,
            command.Auth,
            command.DeviceType,
            command.BrowserName);

        await _context.PushSubscriptions.AddAsync(subscription, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);

        return new RegisterPushSubscriptionResult
        {
            Success = true,
            SubscriptionId = subscription.Id
        };
    }
}
