using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// A user's claim that they are an authorized representative of a museum organization.
/// Verifies via domain-email match against Organization.WebsiteUrl (fast path) or
/// manual SuperAdmin approval (fallback). Auto-promotes the user to OrganizationAdmin
/// on approval, scoped to this museum's organization only.
/// </summary>
public class MuseumClaim : BaseEntity
{
    public Guid OrganizationId { get; private set; }
    public virtual Organization Organization { get; private set; } = null!;

    public Guid ClaimantUserId { get; private set; }
    public string ClaimantEmail { get; private set; } = string.Empty;
    public MuseumClaimStatus Status { get; private set; }
    public MuseumClaimVerification VerificationMethod { get; private set; }
    public string? MatchedDomain { get; private set; }
    public DateTime? DecidedAt { get; private set; }
    public Guid? DecidedByUserId { get; private set; }
    public string? DecisionNotes { get; private set; }

    private MuseumClaim() { }

    /// <summary>
    /// Create a new claim request. Returns a Pending claim awaiting either
    /// domain matching (via MuseumClaimService.SubmitForDomainReview) or
    /// admin approval (via ApproveByAdmin).
    /// </summary>
    public static MuseumClaim Request(Guid organizationId, Guid claimantUserId, string claimantEmail)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("Organization id is required", nameof(organizationId));
        if (claimantUserId == Guid.Empty) throw new ArgumentException("Claimant user id is required", nameof(claimantUserId));
        if (string.IsNullOrWhiteSpace(claimantEmail)) throw new ArgumentException("Claimant email is required", nameof(claimantEmail));

        // A new claim is Pending with Manual verification until Approve records the actual method.
        // Decision fields stay null until then.
        return new MuseumClaim
        {
            OrganizationId = organizationId,
            ClaimantUserId = claimantUserId,
            ClaimantEmail = claimantEmail.Trim(),
            Status = MuseumClaimStatus.Pending,
            VerificationMethod = MuseumClaimVerification.Manual,
        };
    }

    public void Approve(Guid decidedByUserId, MuseumClaimVerification method, string? matchedDomain = null, string? notes = null)
    {
        // Only Pending claims can be decided, so a claim is decided at most once and a second
        // approval or rejection throws.
        if (Status != MuseumClaimStatus.Pending)
            throw new InvalidOperationException($"Cannot approve a claim in status {Status}.");
        Status = MuseumClaimStatus.Approved;
        VerificationMethod = method;
        // The matched domain is stored only as passed in; this method does not compare it with the
        // email.
        MatchedDomain = matchedDomain;
        DecidedByUserId = decidedByUserId;
        DecidedAt = DateTime.UtcNow;
        DecisionNotes = notes;
    }

    public void Reject(Guid decidedByUserId, string? notes = null)
    {
        if (Status != MuseumClaimStatus.Pending)
            throw new InvalidOperationException($"Cannot reject a claim in status {Status}.");
        // Rejection leaves VerificationMethod and MatchedDomain at their earlier values.
        Status = MuseumClaimStatus.Rejected;
        DecidedByUserId = decidedByUserId;
        DecidedAt = DateTime.UtcNow;
        DecisionNotes = notes;
    }
}
