/*
 * Mutable data holders for certificates: PDF rendering options, a snapshot of which exam, module
 * and university requirements are met, and the outcome of an automatic award with its identifiers,
 * dates, score, tier, XP and error message.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Options for rendering a certificate PDF
/// </summary>
public class CertificatePdfOptions
{
    /// <summary>
    /// The only include flag that defaults to false; the other three start true.
    /// </summary>
    public bool IncludeScores { get; set; }
    public bool IncludeQrCode { get; set; } = true;
    public bool IncludeTierBadge { get; set; } = true;
    public bool IncludeMultiplier { get; set; } = true;
    public CertificateStyle Style { get; set; }
    public string? BackgroundColor { get; set; }
    public string? AccentColor { get; set; }
}

public class CertificationRequirementsStatus
{
    public Guid CertificateId { get; set; }
    /// <summary>
    /// Set independently of the per-requirement flags below; nothing in this class derives it from
    /// them.
    /// </summary>
    public bool AllRequirementsMet { get; set; }
    public bool WrittenExamPassed { get; set; }
    public bool PracticalExamPassed { get; set; }
    public bool AllModulesCompleted { get; set; }
    /// <summary>
    /// Initialized to an empty list, so it is never null on a fresh instance.
    /// </summary>
    public List<string> MissingRequirements { get; set; } = [];
    public int CompletedModules { get; set; }
    public int TotalModules { get; set; }

    // University certification requirements
    public bool IsUniversity { get; set; }
    public bool OralExamPassed { get; set; }
    public bool CapstoneGraded { get; set; }
    public bool CapstonePassed { get; set; }
}

/// <summary>
/// Result of an autonomous certification award triggered by exam pass.
/// </summary>
public class AutoCompleteResult
{
    public bool Awarded { get; set; }
    public Guid CertificateId { get; set; }
    public string? CertificateNumber { get; set; }
    public string? VerificationCode { get; set; }
    public DateTime CompletedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public decimal? OverallScore { get; set; }
    public string? CertificationName { get; set; }
    public string? CertificationCode { get; set; }
    public string? Tier { get; set; }
    public decimal PointMultiplier { get; set; }
    public bool PdfGenerationQueued { get; set; }
    public int XpAwarded { get; set; }
    public int BonusXp { get; set; }
    public string? XpDescription { get; set; }
    /// <summary>
    /// Unlike MissingRequirements, this list has no initializer and stays null until assigned.
    /// </summary>
    public List<string> AchievementsUnlocked { get; set; }
    public string? ErrorMessage { get; set; }
}
