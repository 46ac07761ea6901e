/*
 * Scans wanted wishlist items that have an estimated price, compares each one's most recently
 * observed price with that estimate, and, when the price is more than 10% below it, alerts every
 * Buyer or Admin member of the item's organization who has an email, both in-app and by email.
 * Items and users are processed one after another. A failed email is logged and skipped, while any
 * other exception stops the whole run. The handler always returns a successful Result: whether the
 * run worked is carried in the inner Success and ErrorMessage fields, next to the item and alert
 * counts.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Wishlist;

public class ProcessWishlistPriceAlertsCommandHandler : ICommandHandler<ProcessWishlistPriceAlertsCommand, Result<ProcessWishlistPriceAlertsResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly INotificationService _notificationService;
    private readonly IEmailService _emailService;
    private readonly ILogger<ProcessWishlistPriceAlertsCommandHandler> _logger;

    public ProcessWishlistPriceAlertsCommandHandler(
        IApplicationDbContext context,
        INotificationService notificationService,
        IEmailService emailService,
        ILogger<ProcessWishlistPriceAlertsCommandHandler> logger)
    {
        _context = context;
        _notificationService = notificationService;
        _emailService = emailService;
        _logger = logger;
    }

    public async Task<Result<ProcessWishlistPriceAlertsResult>> HandleAsync(
        ProcessWishlistPriceAlertsCommand command,
        CancellationToken cancellationToken = default)
    {
        // The counters start at zero so that a run that fails part-way still reports what was done
        // up to that point.
        var result = new ProcessWishlistPriceAlertsResult
        {
            Success = true,
            AlertsSent = 0,
            ItemsChecked = 0
        };

        try
        {
            // Get wanted wishlist items that have an estimated price set
            // These are items the user is watching for good deals
            var wishlistItems = await _context.WishlistItems
                .Include(w => w.Prices)
                .Where(w => w.Status == WishlistStatus.Wanted
                    && w.EstimatedPrice.HasValue
                    && w.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // ItemsChecked counts every loaded item, including ones skipped later because they
            // have no price observations or no qualifying drop.
            result.ItemsChecked = wishlistItems.Count;

            foreach (var item in wishlistItems)
            {
                // Get the latest price for this item
                var latestPrice = item.Prices
                    .OrderByDescending(p => p.ObservedAt)
                    .FirstOrDefault();

                // An item with no observed prices cannot be compared, so it is skipped without an
                // alert.
                if (latestPrice == null)
                    continue;

                // Check if latest price is below estimated price (with threshold)
                // Alert if price dropped by more than 10%
                if (latestPrice.Price < item.EstimatedPrice!.Value * 0.90m)
                {
                    // Find users who should be notified (Buyer or Admin roles in the organization)
                    var notifyUserIds = await _context.OrganizationMemberships
                        .Where(m => m.OrganizationId == item.OrganizationId
                            && (m.Role == OrganizationRole.Buyer || m.Role == OrganizationRole.Admin))
                        .Join(_context.Users,
                            m => m.UserId,
                            u => u.Id,
                            (m, u) => new { m.UserId, u.Email })
                        .Where(x => x.Email != null)
                        .ToListAsync(cancellationToken);

                    // With an estimate of 100.00 the threshold is 90.00. A latest price of 85.00
                    // gives priceDrop 15.00 and percentDrop 15.0. A price of exactly 90.00 raises
                    // no alert because the comparison is strict.
                    var priceDrop = item.EstimatedPrice.Value - latestPrice.Price;
                    // The percentage is rounded to one decimal place, so an estimate of 80.00 and
                    // a price of 67.50 give 15.625, which is shown as 15.6.
                    var percentDrop = Math.Round((priceDrop / item.EstimatedPrice.Value) * 100, 1);

                    // The membership lookup runs once per alerting item. Members whose user record
                    // has a null email are filtered out by that query, so they receive neither the
                    // in-app notification nor the email.
                    foreach (var user in notifyUserIds)
                    {
                        var title = $"Price Drop Alert: {item.Name}";
                        // The C format specifier renders amounts using the current culture's
                        // currency settings.
                        var message = $"Price dropped to {latestPrice.Price:C} " +
                            $"({percentDrop}% below your estimate of {item.EstimatedPrice.Value:C}). " +
                            $"You save {priceDrop:C}!";

                        // The in-app notification sits outside the email try block. If it throws,
                        // the outer catch takes over and no further users or items are processed.
                        await _notificationService.SendSystemNotificationAsync(
                            user.UserId,
                            title,
                            message,
                            cancellationToken);

                        // Send wishlist price alert email notification
                        try
                        {
                            await _emailService.SendWishlistPriceAlertEmailAsync(
                                user.Email,
                                item.Name,
                                item.Manufacturer,
                                item.ModelNumber,
                                item.Scale,
                                item.EstimatedPrice.Value,
                                latestPrice.Price,
                                priceDrop,
                                percentDrop,
                                latestPrice.Source,
                                latestPrice.ObservedAt,
                                item.Id,
                                cancellationToken);

                            _logger.LogInformation(
                                "Price alert email sent for {ItemName} to {Email}",
                                item.Name, user.Email);
                        }
                        catch (Exception ex)
                        {
                            // Email failures are logged only as warnings, so the loop still counts
                            // the alert and moves on to the next user.
                            _logger.LogWarning(ex,
                                "Failed to send price alert email for {ItemName} to {Email}",
                                item.Name, user.Email);
                        }

                        // AlertsSent counts each user who got the in-app notification, whether or
                        // not their email succeeded.
                        result.AlertsSent++;

                        _logger.LogInformation(
                            "Price alert sent for {ItemName} to user {UserId}: {CurrentPrice} vs {EstimatedPrice}",
                            item.Name, user.UserId, latestPrice.Price, item.EstimatedPrice.Value);
                    }
                }
            }

            _logger.LogInformation(
                "Price alerts processed: {AlertsSent} alerts sent for {ItemsChecked} items checked",
                result.AlertsSent, result.ItemsChecked);

            return Result<ProcessWishlistPriceAlertsResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing wishlist price alerts");
            result.Success = false;
            result.ErrorMessage = ex.Message;
            // The error is reported through the inner result rather than through a failed Result.
            // Callers must check result.Success to detect it, and the counts gathered before the
            // failure are kept.
            return Result<ProcessWishlistPriceAlertsResult>.Success(result);
        }
    }
}
