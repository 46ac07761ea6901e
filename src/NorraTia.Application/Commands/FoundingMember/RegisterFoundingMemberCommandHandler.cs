/*
 * Registers a user in an organization as a founding member, assigning the next badge number up to
 * a cap of 500 and a Stripe coupon for a permanent 10 percent discount. The handler validates the
 * IDs and returns early if the user already holds a badge in that organization. Otherwise it takes
 * a process-wide semaphore and, inside ExecuteInTransactionAsync, counts existing founding
 * members, creates the Stripe coupon, adds the record and saves. The lambda reports back through a
 * captured result variable, which the method returns after releasing the lock. Exceptions become a
 * generic failure result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using FoundingMemberEntity = NorraTia.Domain.Entities.FoundingMember;

namespace NorraTia.Application.Commands.FoundingMember;

/// <summary>
/// Handler for registering a founding member with atomic badge number assignment
/// </summary>
public class RegisterFoundingMemberCommandHandler : NorraTia.SharedKernel.ICommandHandler<RegisterFoundingMemberCommand, RegisterFoundingMemberResult>
{
    /// <summary>
    /// Cap compared with the count of founding member rows; the count query in the handler applies
    /// no filter of its own.
    /// </summary>
    private const int MaxFoundingMembers = 500;
    /// <summary>
    /// Passed to Stripe as percentOff together with a "forever" duration.
    /// </summary>
    private const decimal FoundingMemberDiscountPercent = 10.0m;

    /// <summary>
    /// Serializes badge number assignment so the count and insert run one registration at a time.
    /// </summary>
    private static readonly SemaphoreSlim _registrationLock = new(1, 1);

    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IStripeService _stripeService;
    private readonly ILogger<RegisterFoundingMemberCommandHandler> _logger;

    public RegisterFoundingMemberCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        IStripeService stripeService,
        ILogger<RegisterFoundingMemberCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _stripeService = stripeService;
        _logger = logger;
    }

    public async Task<RegisterFoundingMemberResult> HandleAsync(RegisterFoundingMemberCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Validate request
            if (command.UserId == Guid.Empty)
            {
                // Guid.Empty for either ID is refused before any database access.
                return new RegisterFoundingMemberResult
                {
                    Success = false,
                    ErrorMessage = "Invalid user ID"
                };
            }

            if (command.OrganizationId == Guid.Empty)
            {
                return new RegisterFoundingMemberResult
                {
                    Success = false,
                    ErrorMessage = "Invalid organization ID"
                };
            }

            _logger.LogInformation(
                "Processing founding member registration for User {UserId}, Organization {OrganizationId}",
                command.UserId,
                command.OrganizationId);

            // Check if user already has founding member status
            var existingFoundingMember = await _context.FoundingMembers
                .FirstOrDefaultAsync(fm => fm.UserId == command.UserId && fm.OrganizationId == command.OrganizationId, cancellationToken);

            // Only the pair of user and organization is checked. An existing badge returns Success
            // false with AlreadyRegistered set and the stored badge, coupon and join date.
            if (existingFoundingMember != null)
            {
                _logger.LogInformation(
                    "User {UserId} is already a founding member with badge #{BadgeNumber}",
                    command.UserId,
                    existingFoundingMember.BadgeNumber);

                return new RegisterFoundingMemberResult
                {
                    Success = false,
                    ErrorMessage = $"Already registered as Founding Member #{existingFoundingMember.BadgeNumber}",
                    AlreadyRegistered = true,
                    BadgeNumber = existingFoundingMember.BadgeNumber,
                    DiscountCouponId = existingFoundingMember.DiscountCouponId,
                    JoinedAt = existingFoundingMember.JoinedAt
                };
            }

            // Begin transaction for atomic operations
            RegisterFoundingMemberResult? transactionResult = null;
            // The semaphore is static, so every handler instance in this process shares it. If
            // this wait is cancelled it throws before the try, so Release is never called for a
            // lock that was not taken.
            await _registrationLock.WaitAsync(cancellationToken);
            try
            {
            await _context.ExecuteInTransactionAsync(async ct =>
            {
                // Get next available badge number atomically
                var currentCount = await _context.FoundingMembers.CountAsync(ct);

                // Badge numbers come from the row count: with 37 rows the next badge is 38, and at
                // 500 rows the program is full and nothing is created.
                if (currentCount >= MaxFoundingMembers)
                {
                    _logger.LogWarning(
                        "Founding member program is full ({Count}/{Max}). User {UserId} registration denied.",
                        currentCount,
                        MaxFoundingMembers,
                        command.UserId);

                    transactionResult = new RegisterFoundingMemberResult
                    {
                        Success = false,
                        ErrorMessage = $"Founding member program is full (500/500 members)",
                        ProgramFull = true
                    };
                    // Returning from the lambda here adds nothing, and the outer method returns
                    // the captured failure result.
                    return;
                }

                var nextBadgeNumber = currentCount + 1;

                // The badge number is logged twice, once as the badge and once as the running
                // count out of the maximum.
                _logger.LogInformation(
                    "Assigning badge #{BadgeNumber} to User {UserId} ({Current}/{Max})",
                    nextBadgeNumber,
                    command.UserId,
                    nextBadgeNumber,
                    MaxFoundingMembers);

                // Create Stripe coupon for permanent 10% discount
                var couponId = await CreateStripeCouponAsync(command.OrganizationId, nextBadgeNumber, ct);

                // Create founding member record
                var foundingMember = FoundingMemberEntity.Create(
                    command.UserId,
                    command.OrganizationId,
                    nextBadgeNumber,
                    couponId,
                    PlanType.Professional); // Default to Professional plan for paid tiers

                // The Stripe coupon already exists at this point; the founding member row, which
                // records the coupon ID, is what this save writes.
                await _context.FoundingMembers.AddAsync(foundingMember, ct);
                await _context.SaveChangesAsync(ct);

                _logger.LogInformation(
                    "Successfully registered Founding Member #{BadgeNumber} for User {UserId}",
                    nextBadgeNumber,
                    command.UserId);

                // JoinedAt is read from the entity that Create built, not read back from the
                // database.
                transactionResult = new RegisterFoundingMemberResult
                {
                    Success = true,
                    BadgeNumber = nextBadgeNumber,
                    DiscountCouponId = couponId,
                    JoinedAt = foundingMember.JoinedAt
                };
            }, cancellationToken);
            }
            finally
            {
                // Released in finally, so a failed transaction, Stripe call or save does not leave
                // later registrations waiting forever.
                _registrationLock.Release();
            }

            // Each normal exit from the lambda assigns transactionResult; an exception inside it
            // skips this return and goes to the catch below.
            return transactionResult!;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error registering founding member for User {UserId}",
                command.UserId);

            // Stripe, count and save errors all end here with the same retry message.
            return new RegisterFoundingMemberResult
            {
                Success = false,
                ErrorMessage = "An error occurred while processing your registration. Please try again."
            };
        }
    }

    /// <summary>
    /// Creates a Stripe coupon for the 10% lifetime founding member discount
    /// </summary>
    private async Task<string> CreateStripeCouponAsync(
        Guid organizationId,
        int badgeNumber,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Creating Stripe coupon for Founding Member #{BadgeNumber}",
            badgeNumber);

        var metadata = new Dictionary<string, string>
        {
            ["founding_member"] = "true",
            ["badge_number"] = badgeNumber.ToString(),
            ["organization_id"] = organizationId.ToString()
        };

        // The coupon is named after the badge, and its metadata records the founding member flag,
        // the badge number and the organization ID as strings.
        var couponId = await _stripeService.CreateCouponAsync(
            percentOff: FoundingMemberDiscountPercent,
            duration: "forever", // Lifetime 10% discount
            name: $"Founding Member #{badgeNumber}",
            metadata: metadata,
            cancellationToken: cancellationToken);

        _logger.LogInformation(
            "Stripe coupon created: {CouponId} for Founding Member #{BadgeNumber}",
            couponId,
            badgeNumber);

        // The returned Stripe coupon ID is stored as the founding member's DiscountCouponId and
        // returned in the result.
        return couponId;
    }
}
