/*
 * Data shapes for certification training: definitions with an optional per-user status, module
 * content with progress and navigation links, exam sessions and scored results, per-certification
 * and global leaderboards, and a user's overall progress. The only behaviour is one computed flag
 * on ModuleContentDto; every other value is stored as set. Non-null strings and lists start empty
 * rather than null, while optional values use nullable types. Classes nest one another: a
 * certification carries its modules and a user status, and an exam session holds its questions
 * plus an answer-state map.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Training;

#region Certification DTOs

public class CertificationDetailDto
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Department { get; set; } = string.Empty;
    public string? School { get; set; }
    public decimal EstimatedHours { get; set; }
    public int ExamQuestionCount { get; set; }
    public int PassingScoreWritten { get; set; }
    public int PassingScorePractical { get; set; }
    public int MinimumHoursRequired { get; set; }
    public decimal MinimumSuccessRate { get; set; }
    public decimal CertifiedMultiplier { get; set; }
    public decimal SeniorMultiplier { get; set; }
    public decimal MasterMultiplier { get; set; }
    public string? IconUrl { get; set; }
    public string? BadgeColor { get; set; }
    /// <summary>
    /// Prerequisites and PrerequisitesJson are independent properties that the class never keeps in
    /// step, so whoever fills one decides whether the other must match.
    /// </summary>
    public List<string> Prerequisites { get; set; } = new();
    public string? PrerequisitesJson { get; set; }
    public bool IsUniversity { get; set; }
    public bool RequiresOralExam { get; set; }
    public bool RequiresCapstone { get; set; }
    public List<CertificationModuleDto> Modules { get; set; } = new();
    /// <summary>
    /// UserStatus is nullable, so readers must handle an instance that carries no per-user data.
    /// </summary>
    public UserCertificationStatusDto? UserStatus { get; set; }
}

public class UserCertificationStatusDto
{
    public string Status { get; set; } = string.Empty;
    public Guid CertificateId { get; set; }
    public string Tier { get; set; } = string.Empty;
    public DateTime EnrolledAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public decimal? OverallScore { get; set; }
    /// <summary>
    /// ModulesCompleted, TotalModules and ProgressPercent are all stored separately and none is
    /// derived from the others here, so values set independently can disagree.
    /// </summary>
    public int ModulesCompleted { get; set; }
    public int TotalModules { get; set; }
    public decimal ProgressPercent { get; set; }
    public bool WrittenExamPassed { get; set; }
    public decimal? WrittenExamScore { get; set; }
    public bool PracticalExamPassed { get; set; }
    public decimal? PracticalExamScore { get; set; }
    /// <summary>
    /// Unlike the written and practical flags, this is nullable, so it can hold "no result" as well
    /// as pass or fail.
    /// </summary>
    public bool? OralExamPassed { get; set; }
    public bool CapstoneSubmitted { get; set; }
    public bool CapstoneGraded { get; set; }
    public string? CapstoneGrade { get; set; }
}
#endregion
#region Progress DTOs
public class ModuleProgressSummaryDto
{
    public string Status { get; set; } = string.Empty;
    public decimal VideoCompletionPercent { get; set; }
    public decimal? KnowledgeCheckScore { get; set; }
    public DateTime? CompletedAt { get; set; }
}
#endregion
#region Exam DTOs
public class ExamQuestionDto
{
    public Guid Id { get; set; }
    public string QuestionText { get; set; } = string.Empty;
    public string QuestionType { get; set; } = string.Empty;
    public string Difficulty { get; set; } = string.Empty;
    public int Points { get; set; }
    public string? Category { get; set; }
    public string? Era { get; set; }
    public string? ImageUrl { get; set; }
    public string? AudioUrl { get; set; }
    /// <summary>
    /// Options starts empty, so a question with no options serialises as an empty list rather than
    /// null.
    /// </summary>
    public List<ExamAnswerOptionDto> Options { get; set; } = new();
    public decimal? AverageTimeSeconds { get; set; }
    /// <summary>
    /// QuestionNumber and TotalQuestions are repeated on each question so that a single question
    /// can be shown with its position without access to the session.
    /// </summary>
    public int QuestionNumber { get; set; }
    public int TotalQuestions { get; set; }
    public bool IsAnswered { get; set; }
    public bool IsFlagged { get; set; }
}
public class ExamAnswerOptionDto
{
    public string OptionId { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string? ImageUrl { get; set; }
}
public class ExamSessionDto
{
    public Guid ExamId { get; set; }
    public Guid CertificateId { get; set; }
    public string CertificationCode { get; set; } = string.Empty;
    public string CertificationName { get; set; } = string.Empty;
    public string ExamType { get; set; } = string.Empty;
    public DateTime StartedAt { get; set; }
    /// <summary>
    /// ExpiresAt, TimeLimitMinutes and RemainingSeconds are independent nullable values; nothing
    /// here computes one from another or from StartedAt.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
    public int? TimeLimitMinutes { get; set; }
    public int? RemainingSeconds { get; set; }
    public int TotalQuestions { get; set; }
    public int QuestionsAnswered { get; set; }
    public int QuestionsFlagged { get; set; }
    public int PassingScore { get; set; }
    public List<ExamQuestionDto> Questions { get; set; } = new();
    /// <summary>
    /// Keyed by an int rather than by the question Guid, while each value also repeats QuestionId,
    /// so the filler must keep the key and the id consistent.
    /// </summary>
    public Dictionary<int, ExamAnswerStateDto> AnswerStates { get; set; } = new();
    /// <summary>
    /// CurrentQuestionIndex is not checked against the Questions list, so an out-of-range value is
    /// accepted by the type.
    /// </summary>
    public int CurrentQuestionIndex { get; set; }
}
public class ExamAnswerStateDto
{
    public Guid QuestionId { get; set; }
    /// <summary>
    /// The selected answer is kept as a raw JSON string, which this class neither parses nor
    /// validates.
    /// </summary>
    public string? SelectedAnswerJson { get; set; }
    public bool IsFlagged { get; set; }
    public int TimeSpentSeconds { get; set; }
}
public class ExamResultDto
{
    public Guid ExamId { get; set; }
    public Guid CertificateId { get; set; }
    public string CertificationCode { get; set; } = string.Empty;
    public string CertificationName { get; set; } = string.Empty;
    public string ExamType { get; set; } = string.Empty;
    public DateTime CompletedAt { get; set; }
    public int TimeTakenSeconds { get; set; }
    /// <summary>
    /// ScorePercent is a decimal and PassingScore an int, and Passed is stored rather than computed
    /// from them, so the three can disagree if set separately.
    /// </summary>
    public decimal ScorePercent { get; set; }
    public int PointsEarned { get; set; }
    public int TotalPoints { get; set; }
    public int PassingScore { get; set; }
    public bool Passed { get; set; }
    public int CorrectAnswers { get; set; }
    public int TotalQuestions { get; set; }
    public int AttemptNumber { get; set; }
    /// <summary>
    /// MaxAttempts is nullable, so the type can represent an exam with no attempt cap. CanRetake
    /// and CanRetakeAt are stored alongside it without any derivation.
    /// </summary>
    public int? MaxAttempts { get; set; }
    public bool CanRetake { get; set; }
    public DateTime? CanRetakeAt { get; set; }
    public List<ExamCategoryPerformanceDto> CategoryPerformance { get; set; } = new();
    public List<ExamQuestionResultDto> QuestionResults { get; set; } = new();
    public List<string> Recommendations { get; set; } = new();
    /// <summary>
    /// When CertificationCompleted is false, the nullable NewTier, CertificateNumber and
    /// NewMultiplier can stay null; the type does not tie them together.
    /// </summary>
    public bool CertificationCompleted { get; set; }
    public string? NewTier { get; set; }
    public string? CertificateNumber { get; set; }
    public decimal? NewMultiplier { get; set; }
}
public class ExamCategoryPerformanceDto
{
    public string Category { get; set; } = string.Empty;
    public int TotalQuestions { get; set; }
    public int CorrectAnswers { get; set; }
    public decimal ScorePercent { get; set; }
    public string PerformanceRating { get; set; } = string.Empty;
}
/// <summary>
/// Each option records both correctness and whether it was chosen, so a wrong pick shows as
/// WasSelected true with IsCorrect false, and a missed right answer as the reverse.
/// </summary>
public class ExamAnswerResultOptionDto
{
    public string OptionId { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public bool IsCorrect { get; set; }
    public bool WasSelected { get; set; }
}
#endregion
#region Leaderboard DTOs
public class LeaderboardEntryDto
{
    /// <summary>
    /// Rank is stored as supplied rather than derived from any score on the entry, so ties and
    /// ordering are decided wherever the list is built.
    /// </summary>
    public int Rank { get; set; }
    public Guid UserId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string? AvatarUrl { get; set; }
    public string Tier { get; set; } = string.Empty;
    public decimal? ExamScore { get; set; }
    public decimal OverallScore { get; set; }
    public decimal TotalHoursInRole { get; set; }
    public decimal SuccessRate { get; set; }
    public int TotalSessions { get; set; }
    public decimal CurrentMultiplier { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? CertificateNumber { get; set; }
    public string? Specialization { get; set; }
    /// <summary>
    /// IsCurrentUser lets a viewer's own row be picked out of the list without comparing UserId
    /// against a separate value.
    /// </summary>
    public bool IsCurrentUser { get; set; }
}
public class GlobalLeaderboardEntryDto
{
    public int Rank { get; set; }
    public Guid UserId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string? AvatarUrl { get; set; }
    public int TotalCertifications { get; set; }
    public int MasterCertifications { get; set; }
    public string HighestTier { get; set; } = string.Empty;
    public decimal TotalTrainingHours { get; set; }
    public decimal AverageExamScore { get; set; }
    public decimal OverallSuccessRate { get; set; }
    /// <summary>
    /// CompositeScore is stored, not calculated here from the other totals on the entry.
    /// </summary>
    public decimal CompositeScore { get; set; }
    public bool IsCurrentUser { get; set; }
}
#endregion

#region Module Content DTOs

public class ModuleContentDto
{
    public Guid Id { get; set; }
    public Guid CertificationDefinitionId { get; set; }
    public string ModuleCode { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public string? ContentUrl { get; set; }
    public int DurationMinutes { get; set; }
    public int SequenceOrder { get; set; }
    public string? Era { get; set; }
    public string? ThumbnailUrl { get; set; }
    public bool IsRequired { get; set; }
    /// <summary>
    /// Objectives and ObjectivesJson are separate properties with no link between them, so filling
    /// one leaves the other unchanged.
    /// </summary>
    public List<string> Objectives { get; set; } = new();
    public string? TranscriptJson { get; set; }
    public string? ObjectivesJson { get; set; }
    public string? DocumentContentJson { get; set; }
    public string? ContentSchemaVersion { get; set; }
    /// <summary>
    /// True for any non-empty string, including whitespace or text that is not valid JSON. For
    /// example, null gives false, while " " and "{}" both give true.
    /// </summary>
    public bool HasStructuredContent => !string.IsNullOrEmpty(DocumentContentJson);
    public string? VideoScriptJson { get; set; }
    public bool IsMicrolearning { get; set; }
    public List<KnowledgeCheckQuestionDto> KnowledgeCheckQuestions { get; set; } = new();
    public ModuleUserProgressDto? UserProgress { get; set; }
    /// <summary>
    /// PreviousModule and NextModule are nullable, so the first and last modules in a sequence can
    /// simply leave them unset.
    /// </summary>
    public ModuleNavigationDto? PreviousModule { get; set; }
    public ModuleNavigationDto? NextModule { get; set; }
}

public class ModuleUserProgressDto
{
    public Guid Id { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? LastAccessedAt { get; set; }
    public int TimeSpentSeconds { get; set; }
    /// <summary>
    /// VideoPositionSeconds and VideoCompletionPercent are stored independently; nothing here
    /// computes the percentage from the position.
    /// </summary>
    public int VideoPositionSeconds { get; set; }
    public decimal VideoCompletionPercent { get; set; }
    public int KnowledgeCheckAttempts { get; set; }
    public decimal? KnowledgeCheckScore { get; set; }
    public string? UserNotesJson { get; set; }
    public string? BookmarksJson { get; set; }
}

#endregion

#region User Progress DTOs

public class UserProgressDto
{
    public Guid UserId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string? AvatarUrl { get; set; }
    public int TotalCertificationsEarned { get; set; }
    public int TotalCertificationsInProgress { get; set; }
    public decimal TotalTrainingHours { get; set; }
    public int TotalModulesCompleted { get; set; }
    public decimal? AverageExamScore { get; set; }
    /// <summary>
    /// A new instance reports "Apprentice" and a 1.0 multiplier until these are overwritten, so
    /// unset progress still shows a tier and a neutral multiplier.
    /// </summary>
    public string HighestTierAchieved { get; set; } = "Apprentice";
    public decimal CurrentMultiplier { get; set; } = 1.0m;
    public List<CertificateProgressDto> EnrolledCertifications { get; set; } = new();
    public List<CompletedCertificationDto> CompletedCertifications { get; set; } = new();
    public List<RecentModuleDto> RecentModules { get; set; } = new();
}

public class CompletedCertificationDto
{
    public Guid CertificateId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Department { get; set; } = string.Empty;
    public string? IconUrl { get; set; }
    public string? BadgeColor { get; set; }
    public string Tier { get; set; } = string.Empty;
    public DateTime CompletedAt { get; set; }
    public decimal? OverallScore { get; set; }
    public string? CertificateNumber { get; set; }
    public string? VerificationCode { get; set; }
    public string? CertificatePdfUrl { get; set; }
    public decimal CurrentMultiplier { get; set; }
    public decimal TotalHoursInRole { get; set; }
    public decimal SuccessRate { get; set; }
    /// <summary>
    /// ExpiresAt is nullable, so a completed certification can have no expiry.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
}

#endregion
