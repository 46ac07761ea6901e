/*
 * Turns a user's request to manage a museum organization into a claim that is either approved at
 * once or left pending for admin review. The checks run in order: the organization must exist as a
 * non-deleted Museum, the user must exist, the user must not already be a member, and no pending
 * claim from them may be open. The first failing check ends the request. A new claim is
 * auto-approved only when the museum has no live Owner and MuseumClaimVerifier accepts the
 * claimant's email against the museum's website and email; an Owner membership is then saved
 * together with the claim. Otherwise the claim is saved as Pending.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Application.DTOs.Museums;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Organizations;

namespace NorraTia.Application.Commands.Museums;

/// <summary>Claim request for a museum organization.</summary>
public class RequestMuseumClaimCommand : ICommand<Result<MuseumClaimResult>>
{
    public Guid MuseumId { get; set; }
    public Guid ClaimantUserId { get; set; }
}

/// <summary>Outcome of a museum claim request.</summary>
public class MuseumClaimResult
{
    public Guid ClaimId { get; set; }
    public MuseumClaimStatus Status { get; set; }
    public bool AutoApproved { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class RequestMuseumClaimCommandHandler : ICommandHandler<RequestMuseumClaimCommand, Result<MuseumClaimResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<RequestMuseumClaimCommandHandler> _logger;

    public RequestMuseumClaimCommandHandler(
        IApplicationDbContext context,
        ILogger<RequestMuseumClaimCommandHandler> logger)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<MuseumClaimResult>> HandleAsync(RequestMuseumClaimCommand command, CancellationToken cancellationToken)
    {
        // Verify museum exists and is a museum org
        var museum = await _context.Organizations
            .AsNoTracking()
            .FirstOrDefaultAsync(o => o.Id == command.MuseumId && o.DeletedAt == null && o.Type == OrganizationType.Museum, cancellationToken);

        // Deleted organizations and organizations of any other type both end up here with the same
        // "Museum not found." failure.
        if (museum is null)
        {
            return Result<MuseumClaimResult>.Failure("Museum not found.");
        }

        // Get claimant email
        var claimant = await _context.Users
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == command.ClaimantUserId, cancellationToken);

        if (claimant is null)
        {
            return Result<MuseumClaimResult>.Failure("Claimant not found.");
        }

        // A user without an email yields an empty string, which is stored on the claim and passed
        // to the domain check.
        var claimantEmail = claimant.Email ?? string.Empty;

        // If claimant is already a member of this museum, no claim needed
        var alreadyMember = await _context.OrganizationMemberships.AnyAsync(
            m => m.OrganizationId == command.MuseumId
                && m.UserId == command.ClaimantUserId
                && m.DeletedAt == null,
            cancellationToken);

        // An existing live membership of any role makes a claim unnecessary, so this returns a
        // Failure rather than creating a claim.
        if (alreadyMember)
        {
            return Result<MuseumClaimResult>.Failure("You are already a member of this museum.");
        }

        // If there's already a pending claim from this user for this museum, return it
        var existingClaim = await _context.MuseumClaims.FirstOrDefaultAsync(
            c => c.OrganizationId == command.MuseumId
                && c.ClaimantUserId == command.ClaimantUserId
                && c.Status == MuseumClaimStatus.Pending
                && c.DeletedAt == null,
            cancellationToken);

        // A repeated request returns the open pending claim as a success instead of creating a
        // second one, so repeated submissions share one claim id.
        if (existingClaim is not null)
        {
            return Result<MuseumClaimResult>.Success(new MuseumClaimResult
            {
                ClaimId = existingClaim.Id,
                Status = existingClaim.Status,
                AutoApproved = false,
                Message = "Your claim is already pending review."
            });
        }

        // Check domain auto-approval. Only auto-approve if the museum has no existing owner —
        // otherwise anyone could slip in just by having a matching email domain.
        var hasExistingOwner = await _context.OrganizationMemberships.AnyAsync(
            m => m.OrganizationId == command.MuseumId
                && m.Role == OrganizationRole.Owner
                && m.DeletedAt == null,
            cancellationToken);

        // The claim is built before the approval decision but added to the context only inside
        // whichever branch runs, so each path adds it exactly once.
        var claim = MuseumClaim.Request(
            organizationId: command.MuseumId,
            claimantUserId: command.ClaimantUserId,
            claimantEmail: claimantEmail);

        // Both conditions must hold. For example, a museum that already has a live Owner sends
        // every new claim to review, even when the email domain matches.
        var autoApprove = !hasExistingOwner
            && MuseumClaimVerifier.QualifiesForAutoApproval(
                claimantEmail,
                museum.Website,
                museum.Email);

        if (autoApprove)
        {
            var matchedDomain = MuseumClaimVerifier.NormalizeDomain(claimantEmail);
            // The claimant is recorded as the decider because no admin is involved, and the
            // normalized domain of their email is kept as the matched domain.
            claim.Approve(
                decidedByUserId: command.ClaimantUserId, // Auto-approved; reviewer = self
                method: MuseumClaimVerification.EmailDomain,
                matchedDomain: matchedDomain,
                notes: "Auto-approved by verified email-domain match.");

            _context.MuseumClaims.Add(claim);

            // Add as owner membership
            var membership = OrganizationMembership.Create(
                userId: command.ClaimantUserId,
                organizationId: command.MuseumId,
                role: OrganizationRole.Owner,
                invitedById: null);

            _context.OrganizationMemberships.Add(membership);

            // The approved claim and the Owner membership are stored by this one save, so the
            // Approved status returned below reflects both.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Museum claim {ClaimId} auto-approved (domain {Domain}) for user {UserId} on museum {MuseumId}",
                claim.Id, matchedDomain, command.ClaimantUserId, command.MuseumId);

            return Result<MuseumClaimResult>.Success(new MuseumClaimResult
            {
                ClaimId = claim.Id,
                Status = MuseumClaimStatus.Approved,
                AutoApproved = true,
                Message = $"Verified — you now manage {museum.Name}."
            });
        }

        // Without auto-approval the claim is saved alone, and no membership is created until an
        // admin approves it.
        _context.MuseumClaims.Add(claim);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Museum claim {ClaimId} submitted for review for user {UserId} on museum {MuseumId}",
            claim.Id, command.ClaimantUserId, command.MuseumId);

        return Result<MuseumClaimResult>.Success(new MuseumClaimResult
        {
            ClaimId = claim.Id,
            Status = MuseumClaimStatus.Pending,
            AutoApproved = false,
            Message = "Submitted — we'll review your claim and be in touch."
        });
    }
}
