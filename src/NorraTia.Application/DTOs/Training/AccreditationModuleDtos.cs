namespace NorraTia.Application.DTOs.Training;

/// <summary>
/// A knowledge check question of a module, from the question bank or the module's content.
/// </summary>
public class KnowledgeCheckQuestionDto
{
    public Guid Id { get; set; }
    public string QuestionText { get; set; } = string.Empty;
    public string QuestionType { get; set; } = string.Empty;
    public string OptionsJson { get; set; } = "[]";
    public List<string> Options { get; set; } = new();
    public int? CorrectAnswerIndex { get; set; }
    public string? ImageUrl { get; set; }
    public int Points { get; set; }
    public int DisplayOrder { get; set; }
}

/// <summary>
/// The previous or next module of a certification.
/// </summary>
public class ModuleNavigationDto
{
    public Guid Id { get; set; }
    public string ModuleCode { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public int SequenceOrder { get; set; }
}

/// <summary>
/// A certification the user is enrolled in, with module and exam progress.
/// </summary>
public class CertificateProgressDto
{
    public Guid CertificateId { get; set; }
    public Guid CertificationDefinitionId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Department { get; set; } = string.Empty;
    public string? IconUrl { get; set; }
    public string? BadgeColor { get; set; }
    public DateTime EnrolledAt { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Tier { get; set; } = string.Empty;
    public int ModulesCompleted { get; set; }
    public int TotalModules { get; set; }
    public decimal ProgressPercent { get; set; }
    public decimal? WrittenExamScore { get; set; }
    public decimal? PracticalExamScore { get; set; }
    public int ExamAttempts { get; set; }
    public DateTime? LastAccessedAt { get; set; }
    public int EstimatedMinutesRemaining { get; set; }
}

/// <summary>
/// A module the user worked on recently.
/// </summary>
public class RecentModuleDto
{
    public Guid ModuleId { get; set; }
    public string ModuleCode { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string CertificationName { get; set; } = string.Empty;
    public string? ThumbnailUrl { get; set; }
    public string ContentType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal VideoCompletionPercent { get; set; }
    public DateTime LastAccessedAt { get; set; }
    public int DurationMinutes { get; set; }
}
