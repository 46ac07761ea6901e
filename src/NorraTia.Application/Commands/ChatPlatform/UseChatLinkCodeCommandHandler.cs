/*
 * Redeems a one-time chat link code, which joins a chat platform account to a user of this
 * application through a new active ChatPlatformLink. Checks run in order: the code exists, has not
 * expired and is unused, then the platform matches if one was given. Next the user exists and has
 * a confirmed email, neither side already has an active link on that platform, and the user has a
 * primary organization. Expected refusals come back as a successful Result that wraps
 * UseChatLinkCodeResult.Failed with an error code, while a missing user or organization returns
 * Result.Failure. Only after every check passes is the code marked used and the link saved.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.ChatPlatform;

/// <summary>
/// Handler for UseChatLinkCodeCommand - links a chat platform user to NorraTia account.
/// </summary>
public class UseChatLinkCodeCommandHandler : ICommandHandler<UseChatLinkCodeCommand, Result<UseChatLinkCodeResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IUserOrganizationService _userOrgService;
    private readonly ILogger<UseChatLinkCodeCommandHandler> _logger;

    public UseChatLinkCodeCommandHandler(
        IApplicationDbContext context,
        IUserOrganizationService userOrgService,
        ILogger<UseChatLinkCodeCommandHandler> logger)
    {
        _context = context;
        _userOrgService = userOrgService;
        _logger = logger;
    }

    /// <summary>
    /// All lookups use IgnoreQueryFilters, so any global query filters on these sets do not hide
    /// codes, users or links.
    /// </summary>
    public async Task<Result<UseChatLinkCodeResult>> HandleAsync(
        UseChatLinkCodeCommand request,
        CancellationToken cancellationToken = default)
    {
        // Find the link code
        var linkCode = await _context.ChatPlatformLinkCodes
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(c => c.Code == request.Code.ToUpperInvariant(), cancellationToken);

        // The input is upper-cased before comparison, so a code typed in lower case matches a
        // stored upper-case code.
        if (linkCode == null)
        {
            return Result<UseChatLinkCodeResult>.Success(
                UseChatLinkCodeResult.Failed(
                    UseChatLinkCodeError.InvalidCode,
                    "Invalid link code. Please request a new one from the chat bot."));
        }

        // Expiry is checked before use, so a code that is both expired and used is reported as
        // expired.
        if (linkCode.IsExpired)
        {
            return Result<UseChatLinkCodeResult>.Success(
                UseChatLinkCodeResult.Failed(
                    UseChatLinkCodeError.ExpiredCode,
                    "This link code has expired. Please request a new one."));
        }

        if (linkCode.IsUsed)
        {
            return Result<UseChatLinkCodeResult>.Success(
                UseChatLinkCodeResult.Failed(
                    UseChatLinkCodeError.AlreadyUsed,
                    "This link code has already been used."));
        }

        // If platform was specified in request, check it matches
        if (request.Platform.HasValue && linkCode.Platform != request.Platform.Value)
        {
            // The platform check runs only when the request names a platform. Without one, the
            // code's own platform is accepted.
            return Result<UseChatLinkCodeResult>.Success(
                UseChatLinkCodeResult.Failed(
                    UseChatLinkCodeError.PlatformMismatch,
                    $"This code is for {linkCode.Platform}, not {request.Platform}."));
        }

        // Get the user
        var user = await _context.Users
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken);

        // A missing user is a hard failure rather than a coded refusal, unlike the code checks
        // above.
        if (user == null)
        {
            return Result<UseChatLinkCodeResult>.Failure("User not found.");
        }

        if (!user.EmailConfirmed)
        {
            return Result<UseChatLinkCodeResult>.Success(
                UseChatLinkCodeResult.Failed(
                    UseChatLinkCodeError.EmailNotVerified,
                    "Please verify your email address before linking your account."));
        }

        // Check if this chat account is already linked to another NorraTia account
        var existingPlatformLink = await _context.ChatPlatformLinks
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(l =>
                l.Platform == linkCode.Platform &&
                l.PlatformUserId == linkCode.PlatformUserId &&
                l.IsActive,
                cancellationToken);

        // Only an active link blocks here. An inactive link for the same chat account does not
        // prevent relinking.
        if (existingPlatformLink != null)
        {
            return Result<UseChatLinkCodeResult>.Success(
                UseChatLinkCodeResult.Failed(
                    UseChatLinkCodeError.PlatformAlreadyLinked,
                    $"This {linkCode.Platform} account is already linked to another NorraTia account."));
        }

        // Check if user already has a link for this platform
        var existingUserLink = await _context.ChatPlatformLinks
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(l =>
                l.Platform == linkCode.Platform &&
                l.UserId == request.UserId &&
                l.IsActive,
                cancellationToken);

        // This check stops one user from holding two active links on the same platform, while the
        // check above stops one chat account from serving two users.
        if (existingUserLink != null)
        {
            return Result<UseChatLinkCodeResult>.Success(
                UseChatLinkCodeResult.Failed(
                    UseChatLinkCodeError.UserAlreadyLinked,
                    $"Your NorraTia account already has a linked {linkCode.Platform} account. Please unlink it first."));
        }

        // Get user's organization
        var organizationId = await _userOrgService.GetPrimaryOrganizationIdAsync(request.UserId, cancellationToken);
        // The organization is looked up only after every link check passes, and the new link is
        // stored with it.
        if (organizationId == null)
        {
            return Result<UseChatLinkCodeResult>.Failure("User has no organization.");
        }

        // Mark the code as used
        linkCode.MarkUsed(request.UserId, request.IpAddress);

        // Create the platform link
        var link = ChatPlatformLink.Create(
            linkCode.Platform,
            linkCode.PlatformUserId,
            request.UserId,
            organizationId.Value,
            linkCode.PlatformChatId,
            linkCode.PlatformUsername,
            null, // No display name from platform
            linkCode.FirstName,
            linkCode.LastName);

        _context.ChatPlatformLinks.Add(link);
        // Marking the code used and adding the new link are written together by this one call.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Linked {Platform} user {PlatformUserId} to NorraTia user {UserId}",
            linkCode.Platform, linkCode.PlatformUserId, request.UserId);

        // The returned details come from the link code, not from the user record.
        return Result<UseChatLinkCodeResult>.Success(
            UseChatLinkCodeResult.Succeeded(
                linkCode.Platform,
                linkCode.PlatformChatId,
                linkCode.PlatformUsername,
                linkCode.FirstName));
    }
}
