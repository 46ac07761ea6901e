using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Command to grade a submitted capstone project (University diploma certification only).
/// </summary>
public class GradeCapstoneCommand : ICommand<GradeCapstoneResult>
{
    public Guid CertificateId { get; set; }
    public string Grade { get; set; } = string.Empty;
    public string? Feedback { get; set; }
    public bool Passed { get; set; }

    /// <summary>
    /// Score percentage (0-100)
    /// </summary>
    public decimal Score { get; set; }
}

/// <summary>
/// Result from grading a capstone project
/// </summary>
public class GradeCapstoneResult
{
    public bool Success { get; set; }
    public Guid CertificateId { get; set; }
    public string? Grade { get; set; }
    public string? Feedback { get; set; }
    public bool Passed { get; set; }
    public bool AllRequirementsMet { get; set; }
    public List<string>? RemainingRequirements { get; set; }
    public int XpAwarded { get; set; }
    public int BonusXp { get; set; }
    public string? XpDescription { get; set; }
    public List<UnlockedAchievementDto> AchievementsUnlocked { get; set; } = new();

    // Certification completion (when all requirements met after the capstone)
    public bool CertificateAutoAwarded { get; set; }
    public string? AwardedCertificateNumber { get; set; }
    public string? AwardedVerificationCode { get; set; }
    public int CertificationXpAwarded { get; set; }
    public List<string>? CertificationAchievements { get; set; }

    public string? ErrorMessage { get; set; }
}
