/*
 * Holds the request and the response for awarding a certificate; neither class contains any logic.
 * The command carries a certificate id, an optional expiry, a flag to skip verification and admin
 * notes. The result reports certificate numbers, exam scores, tier, point multiplier, PDF status,
 * XP and unlocked achievements. On failure it carries either an error message or a flag plus a
 * list of missing requirements.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

public class AwardCertificateCommand : ICommand<AwardCertificateResult>
{
    public Guid CertificateId { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public bool SkipVerification { get; set; }
    public string? AdminNotes { get; set; }
}

public class AwardCertificateResult
{
    public bool Success { get; set; }
    public Guid CertificateId { get; set; }
    public string? CertificateNumber { get; set; }
    public string? VerificationCode { get; set; }
    public DateTime CompletedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public decimal? WrittenExamScore { get; set; }
    public decimal? PracticalExamScore { get; set; }
    public decimal? OverallScore { get; set; }
    public string? CertificationName { get; set; }
    public string? CertificationCode { get; set; }
    public string? Tier { get; set; }
    public decimal PointMultiplier { get; set; }
    public string? CertificatePdfUrl { get; set; }
    public bool PdfGenerationQueued { get; set; }
    public int XpAwarded { get; set; }
    public int BonusXp { get; set; }
    public string? XpDescription { get; set; }
    public List<string>? AchievementsUnlocked { get; set; }
    public string? ErrorMessage { get; set; }
    public bool RequirementsNotMet { get; set; }
    public List<string>? MissingRequirements { get; set; }
}
