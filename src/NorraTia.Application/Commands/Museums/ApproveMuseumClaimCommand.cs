/*
 * Approves a pending museum claim on an admin's behalf. The claim is loaded by id, skipping
 * soft-deleted rows, and any claim that is not Pending is refused. The approval is recorded as a
 * manual verification, and the claimant gets an Owner membership unless they already hold a live
 * one. Both changes are written by a single SaveChangesAsync call before the log entry is written.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.Museums;

/// <summary>Admin approves a museum claim — records approval and grants Owner membership.</summary>
public class ApproveMuseumClaimCommand : ICommand<Result<bool>>
{
    public Guid ClaimId { get; set; }
    public Guid AdminUserId { get; set; }
    public string? Notes { get; set; }
}

public class ApproveMuseumClaimCommandHandler : ICommandHandler<ApproveMuseumClaimCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<ApproveMuseumClaimCommandHandler> _logger;

    public ApproveMuseumClaimCommandHandler(
        IApplicationDbContext context,
        ILogger<ApproveMuseumClaimCommandHandler> logger)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<bool>> HandleAsync(ApproveMuseumClaimCommand command, CancellationToken cancellationToken)
    {
        var claim = await _context.MuseumClaims.FirstOrDefaultAsync(
            c => c.Id == command.ClaimId && c.DeletedAt == null, cancellationToken);

        if (claim is null)
            return Result<bool>.Failure("Claim not found.");

        // A claim that has already been decided returns a Failure naming its status, e.g. "Claim
        // is already Rejected.", and nothing is saved.
        if (claim.Status != MuseumClaimStatus.Pending)
            return Result<bool>.Failure($"Claim is already {claim.Status}.");

        // The null argument is the matched domain, which only the email-domain auto-approval path
        // in the claim request handler supplies.
        claim.Approve(command.AdminUserId, MuseumClaimVerification.Manual, null, command.Notes);

        // Grant the claimant Owner membership if not already a member
        var alreadyMember = await _context.OrganizationMemberships.AnyAsync(
            m => m.OrganizationId == claim.OrganizationId && m.UserId == claim.ClaimantUserId && m.DeletedAt == null,
            cancellationToken);

        // An existing member keeps their current role rather than being promoted, and no second
        // membership row is added.
        if (!alreadyMember)
        {
            var membership = OrganizationMembership.Create(
                userId: claim.ClaimantUserId,
                organizationId: claim.OrganizationId,
                role: OrganizationRole.Owner,
                invitedById: null);

            _context.OrganizationMemberships.Add(membership);
        }

        // If this save throws, the exception propagates and nothing is logged.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Museum claim {ClaimId} approved by admin {AdminId} — user {UserId} granted Owner of museum {MuseumId}",
            claim.Id, command.AdminUserId, claim.ClaimantUserId, claim.OrganizationId);

        return Result<bool>.Success(true);
    }
}
