/*
 * Carries the approve and reject decisions on creator applications. Each handler loads the
 * non-deleted creator account by id, applies the decision through the account's own Approve or
 * Reject method and saves. Only then does it notify the linked user, using a second save inside a
 * try block whose errors are logged and never change the result. Approval also settles the
 * referral code, either checking a custom one for uniqueness or generating one from the display
 * name. It may also override the commission and discount rates. InvalidOperationException from
 * either flow is returned with its own message; other exceptions give a fixed error text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.Creators;

public class ApproveCreatorApplicationCommand
{
    public Guid CreatorAccountId { get; set; }
    public Guid ApprovedByUserId { get; set; }
    public string? ReviewNotes { get; set; }
    /// <summary>
    /// When null or whitespace, a code is generated from the display name. Otherwise, its
    /// upper-case form must not match the code of another non-deleted account.
    /// </summary>
    public string? CustomReferralCode { get; set; }
    /// <summary>
    /// Setting either rate triggers a rate update, and the one left null falls back to 30.0 for
    /// commission or 10.0 for discount.
    /// </summary>
    public decimal? CustomCommissionPercent { get; set; }
    public decimal? CustomReferralDiscountPercent { get; set; }
}

public class RejectCreatorApplicationCommand
{
    public Guid CreatorAccountId { get; set; }
    public Guid RejectedByUserId { get; set; }
    /// <summary>
    /// Must contain non-whitespace text, or the handler rejects the command before any database
    /// access.
    /// </summary>
    public string RejectionReason { get; set; } = string.Empty;
    public string? ReviewNotes { get; set; }
}

public class ReviewCreatorApplicationResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Set only on a successful approval, to the code that was passed to Approve.
    /// </summary>
    public string? ReferralCode { get; set; }
}

public class ApproveCreatorApplicationCommandHandler
{
    private readonly IApplicationDbContext _dbContext;
    private readonly ILogger<ApproveCreatorApplicationCommandHandler> _logger;

    public ApproveCreatorApplicationCommandHandler(
        IApplicationDbContext dbContext,
        ILogger<ApproveCreatorApplicationCommandHandler> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task<ReviewCreatorApplicationResult> HandleAsync(
        ApproveCreatorApplicationCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var creatorAccount = await _dbContext.CreatorAccounts
                .FirstOrDefaultAsync(c => c.Id == command.CreatorAccountId && c.DeletedAt == null, cancellationToken);

            if (creatorAccount == null)
            {
                return new ReviewCreatorApplicationResult
                {
                    Success = false,
                    ErrorMessage = "Creator application not found."
                };
            }

            // Generate or validate referral code
            var referralCode = command.CustomReferralCode;

            // Input that is only whitespace counts as no custom code.
            if (string.IsNullOrWhiteSpace(referralCode))
            {
                referralCode = await GenerateUniqueReferralCodeAsync(creatorAccount.DisplayName, cancellationToken);
            }
            else
            {
                // The custom code is compared in upper case against stored codes. The account
                // being approved is excluded, so a code already stored on this same account does
                // not count as a conflict.
                var codeExists = await _dbContext.CreatorAccounts
                    .AnyAsync(c => c.ReferralCode == referralCode.ToUpperInvariant() && c.Id != command.CreatorAccountId && c.DeletedAt == null, cancellationToken);

                if (codeExists)
                {
                    return new ReviewCreatorApplicationResult
                    {
                        Success = false,
                        ErrorMessage = "The custom referral code is already in use."
                    };
                }
            }

            // Apply custom rates if provided
            if (command.CustomCommissionPercent.HasValue || command.CustomReferralDiscountPercent.HasValue)
            {
                // Example: CustomCommissionPercent 25 with no discount calls
                // UpdateCommissionRate(25, 10.0). With neither value set, this call is skipped and
                // the account keeps the rates it already has.
                creatorAccount.UpdateCommissionRate(
                    command.CustomCommissionPercent ?? 30.0m,
                    command.CustomReferralDiscountPercent ?? 10.0m);
            }

            // Approve the application
            creatorAccount.Approve(command.ApprovedByUserId, referralCode, command.ReviewNotes);

            // The rate update and the approval are saved together here; the notification is saved
            // separately afterwards.
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Creator application approved: AccountId={AccountId}, ApprovedBy={ApprovedBy}, ReferralCode={ReferralCode}",
                creatorAccount.Id, command.ApprovedByUserId, referralCode);

            // Notify the creator if they have a user account linked
            await NotifyCreatorOfApprovalAsync(creatorAccount, cancellationToken);

            return new ReviewCreatorApplicationResult
            {
                Success = true,
                ReferralCode = referralCode
            };
        }
        catch (InvalidOperationException ex)
        {
            // Domain calls that throw InvalidOperationException have their message passed to the
            // caller. When the exception comes before the save, no changes are persisted.
            _logger.LogWarning(ex, "Invalid operation approving creator application {ApplicationId}", command.CreatorAccountId);
            return new ReviewCreatorApplicationResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error approving creator application {ApplicationId}", command.CreatorAccountId);
            return new ReviewCreatorApplicationResult
            {
                Success = false,
                ErrorMessage = "An error occurred while approving the application."
            };
        }
    }

    /// <summary>
    /// Falls back to CREATOR when the base has fewer than 4 characters, then appends 1, 2, 3 and so
    /// on until no non-deleted account holds the code. Example: Rail Fan 42 gives RAILFAN42, then
    /// RAILFAN421 if that is taken, while J.B. keeps only JB and so becomes CREATOR. A suffix can
    /// push the code past 12 characters. Each attempt costs one database query.
    /// </summary>
    private async Task<string> GenerateUniqueReferralCodeAsync(string displayName, CancellationToken cancellationToken)
    {
        // Generate code from display name: upper-case letters and digits, at most 12 characters
        var baseCode = new string(displayName.ToUpperInvariant()
            .Where(char.IsLetterOrDigit)
            .Take(12)
            .ToArray());

        if (baseCode.Length < 4) baseCode = "CREATOR";

        var referralCode = baseCode;
        var suffix = 1;

        // The first attempt tries the bare base code; a suffix is appended only after a collision.
        while (await _dbContext.CreatorAccounts.AnyAsync(
            c => c.ReferralCode == referralCode && c.DeletedAt == null, cancellationToken))
        {
            referralCode = $"{baseCode}{suffix}";
            suffix++;
        }

        return referralCode;
    }

    /// <summary>
    /// Reads ReferralCode and CommissionPercent from the account after Approve has run, so the
    /// message shows the values now held on the account. Accounts without a UserId get no
    /// notification, only an information log.
    /// </summary>
    private async Task NotifyCreatorOfApprovalAsync(CreatorAccount creatorAccount, CancellationToken cancellationToken)
    {
        try
        {
            if (!creatorAccount.UserId.HasValue)
            {
                // Public application - user hasn't registered yet
                _logger.LogInformation(
                    "Skipping approval notification for public application {CreatorId} - no user linked yet",
                    creatorAccount.Id);
                return;
            }

            var notification = Notification.CreateSystemNotification(
                creatorAccount.UserId.Value,
                "Welcome to the Creator Partnership Program!",
                $"Congratulations! Your application has been approved. Your referral code is {creatorAccount.ReferralCode}. " +
                $"Share it with your audience to earn {creatorAccount.CommissionPercent}% recurring commission!",
                NotificationCategory.System,
                NotificationPriority.Normal
            );

            // The organization is copied only when the account has one; otherwise the notification
            // keeps whatever CreateSystemNotification set.
            if (creatorAccount.OrganizationId.HasValue)
            {
                notification.OrganizationId = creatorAccount.OrganizationId.Value;
            }

            notification.EntityType = "CreatorAccount";
            notification.EntityId = creatorAccount.Id;
            notification.ActionUrl = "/app/creator-dashboard";

            await _dbContext.Notifications.AddAsync(notification, cancellationToken);
            // Any failure here is logged and swallowed, so the approval that was already saved
            // still returns success.
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send approval notification to creator {CreatorId}", creatorAccount.Id);
        }
    }
}

/// <summary>
/// Rejects an application: it requires a reason, loads the non-deleted account, calls Reject and
/// saves, then notifies the linked user if there is one.
/// </summary>
public class RejectCreatorApplicationCommandHandler
{
    private readonly IApplicationDbContext _dbContext;
    private readonly ILogger<RejectCreatorApplicationCommandHandler> _logger;

    public RejectCreatorApplicationCommandHandler(
        IApplicationDbContext dbContext,
        ILogger<RejectCreatorApplicationCommandHandler> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task<ReviewCreatorApplicationResult> HandleAsync(
        RejectCreatorApplicationCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Checked first, so a missing reason fails without touching the database.
            if (string.IsNullOrWhiteSpace(command.RejectionReason))
            {
                return new ReviewCreatorApplicationResult
                {
                    Success = false,
                    ErrorMessage = "A rejection reason is required."
                };
            }

            var creatorAccount = await _dbContext.CreatorAccounts
                .FirstOrDefaultAsync(c => c.Id == command.CreatorAccountId && c.DeletedAt == null, cancellationToken);

            if (creatorAccount == null)
            {
                return new ReviewCreatorApplicationResult
                {
                    Success = false,
                    ErrorMessage = "Creator application not found."
                };
            }

            creatorAccount.Reject(command.RejectedByUserId, command.RejectionReason, command.ReviewNotes);
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Creator application rejected: AccountId={AccountId}, RejectedBy={RejectedBy}, Reason={Reason}",
                creatorAccount.Id, command.RejectedByUserId, command.RejectionReason);

            // Runs after the save; its errors are logged inside the method and do not affect the
            // success result.
            await NotifyCreatorOfRejectionAsync(creatorAccount, cancellationToken);

            return new ReviewCreatorApplicationResult { Success = true };
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning(ex, "Invalid operation rejecting creator application {ApplicationId}", command.CreatorAccountId);
            return new ReviewCreatorApplicationResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error rejecting creator application {ApplicationId}", command.CreatorAccountId);
            return new ReviewCreatorApplicationResult
            {
                Success = false,
                ErrorMessage = "An error occurred while rejecting the application."
            };
        }
    }

    /// <summary>
    /// Mirrors the approval notification but sets no ActionUrl. It quotes RejectionReason as held
    /// on the account after Reject, not the command's text.
    /// </summary>
    private async Task NotifyCreatorOfRejectionAsync(CreatorAccount creatorAccount, CancellationToken cancellationToken)
    {
        try
        {
            if (!creatorAccount.UserId.HasValue)
            {
                // Public application - user hasn't registered yet
                _logger.LogInformation(
                    "Skipping rejection notification for public application {CreatorId} - no user linked yet",
                    creatorAccount.Id);
                return;
            }

            var notification = Notification.CreateSystemNotification(
                creatorAccount.UserId.Value,
                "Creator Partnership Application Update",
                $"Thank you for your interest in the Creator Partnership Program. Unfortunately, we were unable to approve your application at this time. Reason: {creatorAccount.RejectionReason}",
                NotificationCategory.System,
                NotificationPriority.Normal
            );

            if (creatorAccount.OrganizationId.HasValue)
            {
                notification.OrganizationId = creatorAccount.OrganizationId.Value;
            }

            notification.EntityType = "CreatorAccount";
            notification.EntityId = creatorAccount.Id;

            await _dbContext.Notifications.AddAsync(notification, cancellationToken);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send rejection notification to creator {CreatorId}", creatorAccount.Id);
        }
    }
}
