/*
 * Links a Telegram account to a NorraTia user by redeeming a one-time link code. The handler
 * checks, in order, the code, the user, existing active links on both sides and the user's primary
 * organization. It then marks the code used, adds the link, saves both in one call and sends a
 * confirmation to the Telegram chat stored with the code. Expected refusals come back as a
 * successful Result wrapping a failed UseLinkCodeResult with an error code. A missing user or a
 * missing organization becomes a Result failure instead.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Telegram;

/// <summary>
/// Result of using a link code
/// </summary>
public class UseLinkCodeResult
{
    public bool Success { get; set; }
    public string? TelegramUsername { get; set; }
    public string? TelegramFirstName { get; set; }
    public long TelegramChatId { get; set; }
    public UseLinkCodeError? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// The factories keep the two shapes apart: success carries the Telegram identity, and failure
    /// carries an error code and message, with TelegramChatId left at zero.
    /// </summary>
    public static UseLinkCodeResult Succeeded(long chatId, string? username, string? firstName) => new()
    {
        Success = true,
        TelegramChatId = chatId,
        TelegramUsername = username,
        TelegramFirstName = firstName
    };

    public static UseLinkCodeResult Failed(UseLinkCodeError errorCode, string message) => new()
    {
        Success = false,
        ErrorCode = errorCode,
        ErrorMessage = message
    };
}

/// <summary>
/// Handler for using a link code to link Telegram account
/// </summary>
public class UseLinkCodeCommandHandler : ICommandHandler<UseLinkCodeCommand, Result<UseLinkCodeResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITelegramNotificationService _telegramNotification;
    private readonly IUserOrganizationService _userOrgService;
    private readonly ILogger<UseLinkCodeCommandHandler> _logger;

    public UseLinkCodeCommandHandler(
        IApplicationDbContext context,
        ITelegramNotificationService telegramNotification,
        IUserOrganizationService userOrgService,
        ILogger<UseLinkCodeCommandHandler> logger)
    {
        _context = context;
        _telegramNotification = telegramNotification;
        _userOrgService = userOrgService;
        _logger = logger;
    }

    public async Task<Result<UseLinkCodeResult>> HandleAsync(UseLinkCodeCommand request, CancellationToken cancellationToken = default)
    {
        // Find the link code
        var linkCode = await _context.TelegramLinkCodes
            .FirstOrDefaultAsync(c => c.Code == request.Code.ToUpperInvariant(), cancellationToken);

        // The input was upper-cased before the comparison, so a code typed in lower case still
        // matches a code stored in upper case.
        if (linkCode == null)
        {
            _logger.LogWarning("Invalid link code attempted: {Code}", request.Code);
            return Result<UseLinkCodeResult>.Success(
                UseLinkCodeResult.Failed(UseLinkCodeError.InvalidCode, "Invalid link code. Please request a new one from Casey."));
        }

        // Expiry is checked before use, so a code that is both expired and used reports
        // ExpiredCode.
        if (linkCode.IsExpired)
        {
            _logger.LogWarning("Expired link code attempted: {Code}", request.Code);
            return Result<UseLinkCodeResult>.Success(
                UseLinkCodeResult.Failed(UseLinkCodeError.ExpiredCode, "This link code has expired. Please request a new one from Casey."));
        }

        if (linkCode.IsUsed)
        {
            _logger.LogWarning("Already used link code attempted: {Code}", request.Code);
            return Result<UseLinkCodeResult>.Success(
                UseLinkCodeResult.Failed(UseLinkCodeError.AlreadyUsed, "This link code has already been used."));
        }

        // Verify user exists and email is verified
        var user = await _context.Users.FindAsync(new object[] { request.UserId }, cancellationToken);
        // A missing user is reported as a Result failure, not as a coded UseLinkCodeResult, unlike
        // the code checks above.
        if (user == null)
        {
            return Result<UseLinkCodeResult>.Failure("User not found.");
        }

        if (!user.EmailConfirmed)
        {
            _logger.LogWarning("User {UserId} attempted to link Telegram without email verification", request.UserId);
            return Result<UseLinkCodeResult>.Success(
                UseLinkCodeResult.Failed(UseLinkCodeError.EmailNotVerified, "Please verify your email address before linking your Telegram account."));
        }

        // Check if Telegram user is already linked to another account
        var existingLink = await _context.TelegramAccountLinks
            .FirstOrDefaultAsync(l => l.TelegramUserId == linkCode.TelegramUserId && l.IsActive, cancellationToken);

        // Only active links count, so a Telegram account whose earlier link is inactive can be
        // linked again.
        if (existingLink != null)
        {
            _logger.LogWarning("Telegram user {TelegramUserId} already linked to user {ExistingUserId}",
                linkCode.TelegramUserId, existingLink.UserId);
            return Result<UseLinkCodeResult>.Success(
                UseLinkCodeResult.Failed(UseLinkCodeError.TelegramAlreadyLinked, "This Telegram account is already linked to another NorraTia account."));
        }

        // Check if user already has a Telegram link
        var userExistingLink = await _context.TelegramAccountLinks
            .FirstOrDefaultAsync(l => l.UserId == request.UserId && l.IsActive, cancellationToken);

        // This check and the one above refuse a new link when either the Telegram user or the
        // NorraTia user already has an active link.
        if (userExistingLink != null)
        {
            _logger.LogWarning("User {UserId} already has Telegram link to {TelegramUserId}",
                request.UserId, userExistingLink.TelegramUserId);
            return Result<UseLinkCodeResult>.Success(
                UseLinkCodeResult.Failed(UseLinkCodeError.UserAlreadyLinked, "Your NorraTia account already has a linked Telegram account. Please unlink it first."));
        }

        // Get user's organization
        var organizationId = await _userOrgService.GetPrimaryOrganizationIdAsync(request.UserId, cancellationToken);
        // Without a primary organization nothing has been changed yet, and the link cannot be
        // created because it needs the organization ID.
        if (!organizationId.HasValue)
        {
            return Result<UseLinkCodeResult>.Failure("User has no organization.");
        }

        // Mark code as used and create link
        linkCode.MarkUsed(request.UserId);

        // The used code and the new link are persisted together by the single SaveChanges below.
        var link = Domain.Entities.TelegramAccountLink.Create(
            linkCode.TelegramUserId,
            request.UserId,
            organizationId.Value,
            linkCode.TelegramUsername,
            linkCode.TelegramFirstName,
            linkCode.TelegramLastName);

        _context.TelegramAccountLinks.Add(link);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Successfully linked Telegram user {TelegramUserId} (@{Username}) to NorraTia user {UserId}",
            linkCode.TelegramUserId, linkCode.TelegramUsername, request.UserId);

        // Notify the user in Telegram
        var displayName = user.DisplayName ?? user.FirstName ?? user.Email ?? "User";
        // The notification is sent after saving, so the link already exists if this call fails;
        // any exception from it propagates, because the handler has no catch.
        await _telegramNotification.NotifyAccountLinkedAsync(linkCode.TelegramChatId, displayName, cancellationToken);

        // The success result echoes the chat ID, username and first name stored on the link code,
        // not values taken from the request.
        return Result<UseLinkCodeResult>.Success(
            UseLinkCodeResult.Succeeded(linkCode.TelegramChatId, linkCode.TelegramUsername, linkCode.TelegramFirstName));
    }
}
