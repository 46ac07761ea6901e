/*
 * Plain data carriers for the certification screens: a catalogue entry for each certification, its
 * modules in sequence order, and one page of a certification's leaderboard. The types hold no
 * logic. A module can carry the viewer's progress summary, and a leaderboard page can carry the
 * viewer's own entry next to the page rows.
 */
namespace NorraTia.Application.DTOs.Training;

/// <summary>
/// A certification in the catalogue, with the count of its active modules.
/// </summary>
public class CertificationListDto
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Department { get; set; } = string.Empty;
    public string? School { get; set; }
    public decimal EstimatedHours { get; set; }
    public int ModuleCount { get; set; }
    public int ExamQuestionCount { get; set; }
    public string? IconUrl { get; set; }
    public string? BadgeColor { get; set; }
    public int DisplayOrder { get; set; }
    /// <summary>
    /// Prerequisites are kept as a raw JSON string. Nothing in these types parses or checks it.
    /// </summary>
    public string? PrerequisitesJson { get; set; }
    /// <summary>
    /// IsEnrolled, IsCompleted and CurrentTier describe the viewing user, not the certification.
    /// The same certification can therefore carry different values for different callers.
    /// </summary>
    public bool IsEnrolled { get; set; }
    public bool IsCompleted { get; set; }
    public string? CurrentTier { get; set; }
}

/// <summary>
/// One module of a certification, in sequence order.
/// </summary>
public class CertificationModuleDto
{
    public Guid Id { get; set; }
    public string ModuleCode { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public int DurationMinutes { get; set; }
    public int SequenceOrder { get; set; }
    /// <summary>
    /// Nullable, so a module with no prerequisite module leaves this null.
    /// </summary>
    public Guid? PrerequisiteModuleId { get; set; }
    public string? Era { get; set; }
    public string? ThumbnailUrl { get; set; }
    public bool IsRequired { get; set; }
    public int KnowledgeCheckCount { get; set; }
    /// <summary>
    /// Nullable, so a module can be sent without any progress for the user.
    /// </summary>
    public ModuleProgressSummaryDto? UserProgress { get; set; }
}

/// <summary>
/// One page of a certification's leaderboard, with the current user's own entry when asked for.
/// </summary>
public class CertificationLeaderboardDto
{
    public string CertificationCode { get; set; } = string.Empty;
    public string CertificationName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Department { get; set; } = string.Empty;
    public string? IconUrl { get; set; }
    public int TotalCertified { get; set; }
    public int TotalMasterCertified { get; set; }
    /// <summary>
    /// LeaderboardType, TimePeriod and Scope are free strings. No set of allowed values is enforced
    /// by this type.
    /// </summary>
    public string LeaderboardType { get; set; } = string.Empty;
    public string TimePeriod { get; set; } = string.Empty;
    public string Scope { get; set; } = string.Empty;
    public string? OrganizationName { get; set; }
    /// <summary>
    /// The paging fields describe which slice of the leaderboard Entries holds, for example page 2
    /// of 5 with PageSize 20.
    /// </summary>
    public int TotalPages { get; set; }
    public int CurrentPage { get; set; }
    public int PageSize { get; set; }
    public List<LeaderboardEntryDto> Entries { get; set; } = new();
    /// <summary>
    /// Kept apart from Entries, so the user's own entry can be sent even when it is not among this
    /// page's rows.
    /// </summary>
    public LeaderboardEntryDto? CurrentUserEntry { get; set; }
}
