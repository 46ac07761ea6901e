using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Museums;

/// <summary>
/// DTO for museum claim administration (admin-level visibility).
/// </summary>
public class MuseumClaimAdminDto
{
    public Guid ClaimId { get; set; }
    public Guid MuseumId { get; set; }
    public string MuseumName { get; set; } = string.Empty;
    public Guid ClaimantUserId { get; set; }
    public string ClaimantEmail { get; set; } = string.Empty;
    public MuseumClaimStatus Status { get; set; }
    /// <summary>
    /// The verification method is separate from Status, so a claim carries both.
    /// </summary>
    public MuseumClaimVerification VerificationMethod { get; set; }

    /// <summary>The museum's public email, surfaced so admin
    /// reviewers can verify ownership against the canonical contact address.</summary>
    public string? MuseumEmail { get; set; }

    /// <summary>The museum's public website.</summary>
    public string? MuseumWebsite { get; set; }

    /// <summary>Domain extracted from the claimant's email.
    /// Admins compare this against <see cref="MuseumWebsite"/> to verify ownership.</summary>
    public string? MatchedDomain { get; set; }

    /// <summary>
    /// Time the claim was submitted; nothing here marks it as UTC or local.
    /// </summary>
    public DateTime RequestedAt { get; set; }
}
