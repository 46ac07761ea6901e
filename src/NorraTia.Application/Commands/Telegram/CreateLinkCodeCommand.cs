/*
 * Issues a short-lived code that a Telegram user takes to the web app to tie their chat identity
 * to an app account. The handler first looks for an active link and, if one exists, returns a
 * masked email instead of a code. Otherwise it counts the codes this Telegram user created in the
 * past hour, refuses at the limit, then saves a new TelegramLinkCode and builds a link URL from
 * configuration and the stored code. MaskEmail is used only on the already-linked path.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Telegram;

/// <summary>
/// Command to create a linking code for a Telegram user.
/// The code is then used when the user visits the app to link their accounts.
/// </summary>
public class CreateLinkCodeCommand : ICommand<Result<CreateLinkCodeResult>>
{
    public long TelegramUserId { get; set; }
    public long TelegramChatId { get; set; }
    public string? TelegramUsername { get; set; }
    public string? TelegramFirstName { get; set; }
    public string? TelegramLastName { get; set; }
}

/// <summary>
/// Carries one of two shapes: a new code with its URL and expiry, or AlreadyLinked with a masked
/// email, in which case Code and LinkUrl stay empty and ExpiresAt keeps its default value.
/// </summary>
public class CreateLinkCodeResult
{
    public string Code { get; set; } = string.Empty;
    public string LinkUrl { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
    public bool AlreadyLinked { get; set; }
    public string? LinkedEmail { get; set; }

    public static CreateLinkCodeResult Success(string code, string linkUrl, DateTime expiresAt)
    {
        return new CreateLinkCodeResult
        {
            Code = code,
            LinkUrl = linkUrl,
            ExpiresAt = expiresAt
        };
    }

    public static CreateLinkCodeResult AlreadyLinkedResult(string maskedEmail)
    {
        return new CreateLinkCodeResult
        {
            AlreadyLinked = true,
            LinkedEmail = maskedEmail
        };
    }
}

public class CreateLinkCodeCommandHandler : ICommandHandler<CreateLinkCodeCommand, Result<CreateLinkCodeResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IConfiguration _configuration;
    private readonly ILogger<CreateLinkCodeCommandHandler> _logger;

    // Rate limiting: max codes per hour per Telegram user
    private const int MaxCodesPerHour = 3;

    public CreateLinkCodeCommandHandler(
        IApplicationDbContext context,
        IConfiguration configuration,
        ILogger<CreateLinkCodeCommandHandler> logger)
    {
        _context = context;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// The already-linked check runs before the rate limit, so a linked user is never counted
    /// against the limit or blocked by it.
    /// </summary>
    public async Task<Result<CreateLinkCodeResult>> HandleAsync(
        CreateLinkCodeCommand request,
        CancellationToken cancellationToken = default)
    {
        // Check if already linked
        var existingLink = await _context.TelegramAccountLinks
            .FirstOrDefaultAsync(l => l.TelegramUserId == request.TelegramUserId && l.IsActive, cancellationToken);

        if (existingLink != null)
        {
            // If the linked user row is not found, the fallback "unknown" has no '@', so MaskEmail
            // returns its fixed placeholder.
            var user = await _context.Users.FindAsync(new object[] { existingLink.UserId }, cancellationToken);
            var maskedEmail = MaskEmail(user?.Email ?? "unknown");
            _logger.LogInformation(
                "Telegram user {TelegramUserId} already linked to NorraTia account",
                request.TelegramUserId);
            // Being linked is reported as a successful Result with AlreadyLinked set, while
            // hitting the rate limit below is a Failure result.
            return Result<CreateLinkCodeResult>.Success(CreateLinkCodeResult.AlreadyLinkedResult(maskedEmail));
        }

        // Rate limiting: check recent codes created by this Telegram user
        var oneHourAgo = DateTime.UtcNow.AddHours(-1);
        // Every code created in the window counts, whether it was used or has expired; with 3
        // codes already in the past hour a fourth request is refused until the oldest is more than
        // an hour old.
        var recentCodesCount = await _context.TelegramLinkCodes
            .CountAsync(c => c.TelegramUserId == request.TelegramUserId && c.CreatedAt > oneHourAgo, cancellationToken);

        if (recentCodesCount >= MaxCodesPerHour)
        {
            _logger.LogWarning(
                "Rate limit exceeded for Telegram user {TelegramUserId}. {Count} codes in last hour",
                request.TelegramUserId, recentCodesCount);
            return Result<CreateLinkCodeResult>.Failure("Too many link requests. Please wait an hour before trying again.");
        }

        // Create new link code
        var linkCode = TelegramLinkCode.Create(
            request.TelegramUserId,
            request.TelegramChatId,
            request.TelegramUsername,
            request.TelegramFirstName,
            request.TelegramLastName,
            10);

        _context.TelegramLinkCodes.Add(linkCode);
        // The code is committed before the URL is built, so it stays stored even if the caller
        // never delivers the link; Code and ExpiresAt are read back from the entity afterwards.
        await _context.SaveChangesAsync(cancellationToken);

        // When App:BaseUrl is unset, a fixed base is used; the code is appended as the code query
        // parameter.
        var linkUrl = $"{_configuration["App:BaseUrl"] ?? "https://app.example"}/account/link-telegram?code={linkCode.Code}";

        _logger.LogInformation(
            "Created link code for Telegram user {TelegramUserId}, expires at {ExpiresAt}",
            request.TelegramUserId, linkCode.ExpiresAt);

        return Result<CreateLinkCodeResult>.Success(
            CreateLinkCodeResult.Success(linkCode.Code, linkUrl, linkCode.ExpiresAt));
    }

    /// <summary>
    /// Masks an email address for privacy (e.g., "j**n@e*****e.com")
    /// </summary>
    private static string MaskEmail(string email)
    {
        // Null, empty or '@'-less input returns the fixed placeholder, which guarantees that the
        // Split below yields at least two parts.
        if (string.IsNullOrEmpty(email) || !email.Contains('@'))
            return "***@***.***";

        var parts = email.Split('@');
        var localPart = parts[0];
        var domain = parts[1];

        // Mask local part (show first and last char, hide middle)
        string maskedLocal;
        if (localPart.Length > 2)
        {
            maskedLocal = $"{localPart[0]}{new string('*', localPart.Length - 2)}{localPart[^1]}";
        }
        else
        {
            maskedLocal = new string('*', localPart.Length);
        }

        // Mask domain (keep TLD visible)
        var domainParts = domain.Split('.');
        string maskedDomain;
        // Only the first dot-separated label of the domain is masked, using the same rule as the
        // local part; the remaining labels are rejoined unchanged after it.
        if (domainParts[0].Length > 2)
        {
            maskedDomain = $"{domainParts[0][0]}{new string('*', domainParts[0].Length - 2)}{domainParts[0][^1]}";
        }
        else
        {
            maskedDomain = new string('*', domainParts[0].Length);
        }

        return $"{maskedLocal}@{maskedDomain}.{string.Join(".", domainParts.Skip(1))}";
    }
}
