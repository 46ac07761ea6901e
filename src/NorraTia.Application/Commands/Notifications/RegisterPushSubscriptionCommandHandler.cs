/*
 * Registers or refreshes a browser push subscription for a user and returns its Id wrapped in a
 * Result. HandleAsync checks the four required fields, then looks for a live subscription with the
 * same user and endpoint. If one exists, its keys, active state and last-used time are updated in
 * place. Otherwise device type and browser name are derived from the user agent by the two static
 * parsers, and a new PushSubscription is stored. Failures come back as Result failures rather than
 * thrown exceptions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Notifications;

/// <summary>
/// Handler for registering a push notification subscription
/// </summary>
public class RegisterPushSubscriptionCommandHandler
    : ICommandHandler<RegisterPushSubscriptionCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<RegisterPushSubscriptionCommandHandler> _logger;

    public RegisterPushSubscriptionCommandHandler(
        IApplicationDbContext context,
        ILogger<RegisterPushSubscriptionCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<Guid>> HandleAsync(
        RegisterPushSubscriptionCommand command,
        CancellationToken cancellationToken)
    {
        // The first missing value wins, checked in the order user, endpoint, P256dh, auth; a
        // whitespace-only string counts as missing.
        try
        {
            // Validate command
            if (command.UserId == Guid.Empty)
            {
                return Result<Guid>.Failure("User ID is required");
            }

            if (string.IsNullOrWhiteSpace(command.Endpoint))
            {
                return Result<Guid>.Failure("Endpoint is required");
            }

            if (string.IsNullOrWhiteSpace(command.P256dh))
            {
                return Result<Guid>.Failure("P256dh key is required");
            }

            if (string.IsNullOrWhiteSpace(command.Auth))
            {
                return Result<Guid>.Failure("Auth secret is required");
            }

            // Check if subscription already exists
            var existingSubscription = await _context.PushSubscriptions
                .FirstOrDefaultAsync(s =>
                    s.UserId == command.UserId &&
                    s.Endpoint == command.Endpoint &&
                    s.DeletedAt == null,
                    cancellationToken);

            // A match on user plus endpoint among rows with a null DeletedAt counts as the same
            // subscription, so re-registering from the same browser returns the existing Id
            // instead of adding a second row; the same endpoint under another user does not match.
            if (existingSubscription != null)
            {
                // Update existing subscription keys if they've changed
                if (existingSubscription.P256dh != command.P256dh ||
                    existingSubscription.Auth != command.Auth)
                {
                    // Keys are rewritten and logged only when either one differs, so an unchanged
                    // re-registration skips this step.
                    existingSubscription.UpdateKeys(command.P256dh, command.Auth);
                    _logger.LogInformation(
                        "Updated existing push subscription {SubscriptionId} for user {UserId}",
                        existingSubscription.Id, command.UserId);
                }

                // Reactivate if it was inactive
                if (!existingSubscription.IsActive)
                {
                    existingSubscription.Reactivate();
                }

                // Last-used time is updated on every re-registration, even when keys and active
                // state were already current.
                existingSubscription.UpdateLastUsed();

                await _context.SaveChangesAsync(cancellationToken);

                return Result<Guid>.Success(existingSubscription.Id);
            }

            // Parse device and browser info from user agent
            var deviceType = ParseDeviceType(command.UserAgent);
            var browserName = ParseBrowserName(command.UserAgent);

            // Use provided device name if available
            if (!string.IsNullOrWhiteSpace(command.DeviceName) && string.IsNullOrWhiteSpace(browserName))
            {
                // ParseBrowserName returns "Unknown", not null, for any non-blank user agent, so
                // the device name is used only when the user agent is null or whitespace; in that
                // case deviceType is null as well.
                browserName = command.DeviceName;
            }

            // Create new push subscription
            var subscription = PushSubscription.Create(
                userId: command.UserId,
                endpoint: command.Endpoint,
                p256dh: command.P256dh,
                auth: command.Auth,
                deviceType: deviceType,
                browserName: browserName);

            await _context.PushSubscriptions.AddAsync(subscription, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Registered new push subscription {SubscriptionId} for user {UserId} on {DeviceType}/{Browser}",
                subscription.Id, command.UserId, deviceType ?? "Unknown", browserName ?? "Unknown");

            return Result<Guid>.Success(subscription.Id);
        }
        catch (ArgumentException ex)
        {
            _logger.LogWarning(ex,
                "Invalid argument while registering push subscription for user {UserId}",
                command.UserId);
            // An ArgumentException raised anywhere in the try block has its own message passed
            // back to the caller, while any other exception gets the fixed generic text below.
            return Result<Guid>.Failure(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error registering push subscription for user {UserId}",
                command.UserId);
            return Result<Guid>.Failure("An error occurred while registering push subscription");
        }
    }

    /// <summary>
    /// Parse device type from user agent string
    /// </summary>
    private static string? ParseDeviceType(string? userAgent)
    {
        if (string.IsNullOrWhiteSpace(userAgent))
        {
            return null;
        }

        // Matching runs on a lowercased copy, and tablet markers are tested before mobile ones, so
        // an iPad string that also contains "Mobile" yields "Tablet"; any non-blank string without
        // these markers is "Desktop".
        var ua = userAgent.ToLowerInvariant();

        if (ua.Contains("tablet") || ua.Contains("ipad"))
        {
            return "Tablet";
        }

        if (ua.Contains("mobile") || ua.Contains("android") || ua.Contains("iphone"))
        {
            return "Mobile";
        }

        return "Desktop";
    }

    /// <summary>
    /// Parse browser name from user agent string
    /// </summary>
    private static string? ParseBrowserName(string? userAgent)
    {
        if (string.IsNullOrWhiteSpace(userAgent))
        {
            return null;
        }

        var ua = userAgent.ToLowerInvariant();

        // Order matters because user agents carry other browsers' tokens: an Edge string such as
        // "...chrome/... safari/... edg/..." also contains "chrome" and "safari", and Chrome
        // strings contain "safari", so Edge and Opera are tested first and Safari last.
        if (ua.Contains("edg/"))
        {
            return "Edge";
        }

        if (ua.Contains("opera") || ua.Contains("opr/"))
        {
            return "Opera";
        }

        if (ua.Contains("chrome"))
        {
            return "Chrome";
        }

        if (ua.Contains("firefox"))
        {
            return "Firefox";
        }

        if (ua.Contains("safari"))
        {
            return "Safari";
        }

        return "Unknown";
    }
}
