/*
 * Describes a certification program: its identity, exam requirements, prerequisites and the pay
 * multipliers that certificates use for each tier. Two factories build the two categories,
 * training center and university. The training-center factory fixes the multipliers at 1.5, 2.0
 * and 3.0, while the university factory takes all three from the caller. GetMultiplierForTier is
 * what Certificate calls to turn a tier into a multiplier. The update methods change display
 * settings, exam settings and active state, each stamping UpdatedAt.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities;

public class CertificationDefinition : BaseEntity
{
    public string Code { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public string Description { get; private set; } = string.Empty;
    public CertificationCategory Category { get; private set; }
    public string Department { get; private set; } = string.Empty;
    public string? School { get; private set; }
    
    /// <summary>
    /// These are whole-number thresholds with defaults of 80 and 85. Nothing in this type compares
    /// scores against them.
    /// </summary>
    public int PassingScoreWritten { get; private set; } = 80;
    public int PassingScorePractical { get; private set; } = 85;
    public int ExamQuestionCount { get; private set; } = 50;
    public decimal EstimatedHours { get; private set; }
    
    public string? PrerequisitesJson { get; private set; }
    public int MinimumHoursRequired { get; private set; }
    public decimal MinimumSuccessRate { get; private set; }
    
    /// <summary>
    /// The defaults match Certificate's fallback table, so an unloaded definition and a default one
    /// give the same multipliers.
    /// </summary>
    public decimal CertifiedMultiplier { get; private set; } = 1.5m;
    public decimal SeniorMultiplier { get; private set; } = 2.0m;
    public decimal MasterMultiplier { get; private set; } = 3.0m;
    
    public string? IconUrl { get; private set; }
    public string? BadgeColor { get; private set; }
    public int DisplayOrder { get; private set; }
    public bool IsActive { get; private set; } = true;
    
    public virtual ICollection<CertificationModule> Modules { get; private set; } = new List<CertificationModule>();
    public virtual ICollection<CertificationQuestionBank> Questions { get; private set; } = new List<CertificationQuestionBank>();

    private CertificationDefinition() { }

    /// <summary>
    /// Requires a code and a name. The department, description and hours are stored without checks.
    /// Prerequisites, minimum hours and minimum success rate keep their zero or null defaults.
    /// </summary>
    public static CertificationDefinition CreateTrainingCenterCertificate(
        string code,
        string name,
        string description,
        string department,
        decimal estimatedHours,
        int examQuestionCount = 50,
        int passingScoreWritten = 80,
        int passingScorePractical = 85)
    {
        if (string.IsNullOrWhiteSpace(code))
            throw new ArgumentException("Code is required", nameof(code));
        
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required", nameof(name));

        // The code is stored upper-cased but not trimmed, so " abc" is stored as " ABC".
        return new CertificationDefinition
        {
            Code = code.ToUpperInvariant(),
            Name = name,
            Description = description,
            Category = CertificationCategory.TrainingCenter,
            Department = department,
            EstimatedHours = estimatedHours,
            ExamQuestionCount = examQuestionCount,
            PassingScoreWritten = passingScoreWritten,
            PassingScorePractical = passingScorePractical,
            CertifiedMultiplier = 1.5m,
            SeniorMultiplier = 2.0m,
            MasterMultiplier = 3.0m,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Applies the same code and name checks. It sets the department to the fixed text "University"
    /// and takes the multipliers from the caller without a range check.
    /// </summary>
    public static CertificationDefinition CreateUniversityDiploma(
        string code,
        string name,
        string description,
        string school,
        decimal estimatedHours,
        string? prerequisitesJson,
        int minimumHoursRequired,
        decimal minimumSuccessRate,
        decimal certifiedMultiplier,
        decimal seniorMultiplier,
        decimal masterMultiplier)
    {
        if (string.IsNullOrWhiteSpace(code))
            throw new ArgumentException("Code is required", nameof(code));
        
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required", nameof(name));

        return new CertificationDefinition
        {
            Code = code.ToUpperInvariant(),
            Name = name,
            Description = description,
            Category = CertificationCategory.University,
            Department = "University",
            School = school,
            EstimatedHours = estimatedHours,
            PrerequisitesJson = prerequisitesJson,
            MinimumHoursRequired = minimumHoursRequired,
            MinimumSuccessRate = minimumSuccessRate,
            CertifiedMultiplier = certifiedMultiplier,
            SeniorMultiplier = seniorMultiplier,
            MasterMultiplier = masterMultiplier,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// The Apprentice tier is fixed at 1.0 and ignores the configured values. Any tier not listed
    /// returns 0.75, the same as Certificate's fallback.
    /// </summary>
    public decimal GetMultiplierForTier(CertificationTier tier) => tier switch
    {
        CertificationTier.Apprentice => 1.0m,
        CertificationTier.Certified => CertifiedMultiplier,
        CertificationTier.SeniorCertified => SeniorMultiplier,
        CertificationTier.MasterCertified => MasterMultiplier,
        _ => 0.75m
    };

    public void UpdateDisplay(string? iconUrl, string? badgeColor, int displayOrder)
    {
        IconUrl = iconUrl;
        BadgeColor = badgeColor;
        DisplayOrder = displayOrder;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Overwrites all three values with no range or ordering checks, so a zero or negative count is
    /// accepted.
    /// </summary>
    public void UpdateExamRequirements(int questionCount, int passingScoreWritten, int passingScorePractical)
    {
        ExamQuestionCount = questionCount;
        PassingScoreWritten = passingScoreWritten;
        PassingScorePractical = passingScorePractical;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Only flips the flag. Existing certificates that point at this definition are not touched.
    /// </summary>
    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }
}
