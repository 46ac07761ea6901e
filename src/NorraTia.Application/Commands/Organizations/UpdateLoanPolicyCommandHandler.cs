/*
 * Creates or overwrites an organization's loan policy on behalf of the current user, treating the
 * first policy row found for that organization as the one to edit. The handler first looks up the
 * caller's membership in the target organization and refuses unless its role is Owner or Admin. If
 * a policy exists, every setting from the request is copied onto it. Otherwise a new policy is
 * built through the factory with the same values and added. Both paths end in a single save, and
 * the returned id is that of whichever policy was kept.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Organizations;

public class UpdateLoanPolicyCommandHandler : ICommandHandler<UpdateLoanPolicyCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public UpdateLoanPolicyCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result<Guid>> HandleAsync(UpdateLoanPolicyCommand request, CancellationToken cancellationToken = default)
    {
        // Check if user is admin/owner
        var membership = await _context.OrganizationMemberships
            .FirstOrDefaultAsync(m => m.OrganizationId == request.OrganizationId && m.UserId == _currentUser.UserId, cancellationToken);

        // A missing membership is handled the same as a lower role, so non-members and plain
        // members get the same failure message and no policy is read or changed.
        if (membership == null || (membership.Role != OrganizationRole.Owner && membership.Role != OrganizationRole.Admin))
        {
            return Result<Guid>.Failure("You must be an admin or owner to update loan policies");
        }

        // Check if policy exists
        var existingPolicy = await _context.LoanPolicies
            .FirstOrDefaultAsync(p => p.OrganizationId == request.OrganizationId, cancellationToken);

        // Matching is by organization only, so once a policy exists, later calls edit that row
        // instead of adding another one.
        if (existingPolicy != null)
        {
            // Update existing policy
            existingPolicy.DefaultLoanDurationDays = request.Policy.DefaultLoanDurationDays;
            existingPolicy.MaxLoanDurationDays = request.Policy.MaxLoanDurationDays;
            existingPolicy.MaxItemsPerMember = request.Policy.MaxItemsPerMember;
            existingPolicy.MaxRenewals = request.Policy.MaxRenewals;
            existingPolicy.AllowRenewals = request.Policy.AllowRenewals;
            existingPolicy.AllowOverdueRenewal = request.Policy.AllowOverdueRenewal;
            existingPolicy.GracePeriodDays = request.Policy.GracePeriodDays;
            existingPolicy.LoanFee = request.Policy.LoanFee;
            existingPolicy.LateFeePerDay = request.Policy.LateFeePerDay;
            existingPolicy.RequirePhotoOnCheckout = request.Policy.RequirePhotoOnCheckout;
            existingPolicy.RequirePhotoOnReturn = request.Policy.RequirePhotoOnReturn;
            existingPolicy.AllowPurchaseOption = request.Policy.AllowPurchaseOption;
            existingPolicy.BlockMembersWithOverdueItems = request.Policy.BlockMembersWithOverdueItems;
            existingPolicy.RequireConditionCheck = request.Policy.RequireConditionCheck;
            existingPolicy.SuspensionDaysForLateReturn = request.Policy.SuspensionDaysForLateReturn;
            existingPolicy.SendReturnConfirmation = request.Policy.SendReturnConfirmation;
            existingPolicy.SendOverdueNotice = request.Policy.SendOverdueNotice;
            existingPolicy.SendReminderBeforeDueDays = request.Policy.SendReminderBeforeDueDays;
            existingPolicy.AllowNonMemberViewing = request.Policy.AllowNonMemberViewing;
            // Every setting is overwritten, so the request must carry the full policy; a value the
            // caller leaves at its default replaces the stored one. The timestamp is set here
            // because this branch does not go through the factory.
            existingPolicy.UpdatedAt = DateTime.UtcNow;

            // Update marks all properties as modified, so the save writes every column, not just
            // the ones whose values changed.
            _context.LoanPolicies.Update(existingPolicy);
        }
        else
        {
            // Create new policy
            var policy = LoanPolicy.Create(
                organizationId: request.OrganizationId,
                defaultLoanDurationDays: request.Policy.DefaultLoanDurationDays,
                maxLoanDurationDays: request.Policy.MaxLoanDurationDays,
                maxItemsPerMember: request.Policy.MaxItemsPerMember,
                allowRenewals: request.Policy.AllowRenewals,
                maxRenewals: request.Policy.MaxRenewals,
                allowOverdueRenewal: request.Policy.AllowOverdueRenewal,
                gracePeriodDays: request.Policy.GracePeriodDays,
                loanFee: request.Policy.LoanFee,
                lateFeePerDay: request.Policy.LateFeePerDay,
                blockMembersWithOverdueItems: request.Policy.BlockMembersWithOverdueItems,
                requireConditionCheck: request.Policy.RequireConditionCheck,
                suspensionDaysForLateReturn: request.Policy.SuspensionDaysForLateReturn,
                sendReturnConfirmation: request.Policy.SendReturnConfirmation,
                sendOverdueNotice: request.Policy.SendOverdueNotice,
                sendReminderBeforeDueDays: request.Policy.SendReminderBeforeDueDays,
                requirePhotoOnCheckout: request.Policy.RequirePhotoOnCheckout,
                requirePhotoOnReturn: request.Policy.RequirePhotoOnReturn,
                allowNonMemberViewing: request.Policy.AllowNonMemberViewing,
                allowPurchaseOption: request.Policy.AllowPurchaseOption
            );

            // The timestamps are assigned after the factory call from two separate UtcNow reads,
            // so CreatedAt and UpdatedAt can differ slightly.
            policy.CreatedAt = DateTime.UtcNow;
            policy.UpdatedAt = DateTime.UtcNow;
            _context.LoanPolicies.Add(policy);
            // Pointing the shared variable at the new policy lets the single save-and-return below
            // serve both branches.
            existingPolicy = policy;
        }

        // There is no try/catch here, so a database failure propagates as an exception rather than
        // coming back as a Failure result.
        await _context.SaveChangesAsync(cancellationToken);

        return Result<Guid>.Success(existingPolicy.Id);
    }
}
