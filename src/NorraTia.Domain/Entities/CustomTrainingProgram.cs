/*
 * Tenant-owned training program with a string lifecycle of Draft, Published and Archived, kept
 * alongside an IsPublished flag that each transition sets to match. Module and question totals are
 * cached counters supplied through UpdateCounts rather than computed from Modules, and Publish
 * refuses while either is zero. Enrollment and completion counters only grow, through their
 * increment methods.
 */
using NorraTia.SharedKernel;


namespace NorraTia.Domain.Entities;
public class CustomTrainingProgram : BaseEntity, ITenantEntity
{
    // Multi-tenancy
    public Guid OrganizationId { get; set; }

    // Properties
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public string Status { get; private set; } = "Draft"; // Draft, Published, Archived
    public string Difficulty { get; private set; } = "Beginner"; // Beginner, Novice, Intermediate, Advanced, Expert
    public int EstimatedMinutes { get; private set; } = 30;
    public int PassingScorePercent { get; private set; } = 70;
    public Guid CreatedByUserId { get; private set; }
    /// <summary>
    /// Publish reads these cached counters rather than the Modules collection, so they must be
    /// refreshed with UpdateCounts before publishing.
    /// </summary>
    public int ModuleCount { get; private set; }
    public int QuestionCount { get; private set; }
    public int EnrollmentCount { get; private set; }
    public int CompletionCount { get; private set; }
    public bool IsPublished { get; private set; }
    public DateTime? PublishedAt { get; private set; }
    public string? CoverImageUrl { get; private set; }
    public string? Tags { get; private set; }

    // Navigation Properties
    public virtual ICollection<CustomTrainingModule> Modules { get; set; } = new List<CustomTrainingModule>();

    private CustomTrainingProgram()
    {
        // For EF Core
    }

    public static CustomTrainingProgram Create(
        Guid organizationId,
        Guid createdByUserId,
        string name,
        string? description,
        string difficulty = "Beginner",
        int estimatedMinutes = 30,
        int passingScorePercent = 70)
    {
        return new CustomTrainingProgram
        {
            OrganizationId = organizationId,
            CreatedByUserId = createdByUserId,
            Name = name,
            Description = description,
            Difficulty = difficulty,
            EstimatedMinutes = estimatedMinutes,
            PassingScorePercent = passingScorePercent,
            Status = "Draft",
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Update(string name, string? description, string difficulty, int estimatedMinutes, int passingScorePercent, string? tags)
    {
        Name = name;
        Description = description;
        Difficulty = difficulty;
        EstimatedMinutes = estimatedMinutes;
        PassingScorePercent = passingScorePercent;
        Tags = tags;
        UpdatedAt = DateTime.UtcNow;
    }

    public bool Publish()
    {
        // Returns false without changing anything when either count is zero; for example, 3
        // modules with 0 questions leaves the program in its current status.
        if (ModuleCount == 0 || QuestionCount == 0)
            return false;

        Status = "Published";
        IsPublished = true;
        // PublishedAt is set anew on each successful publish, including republishing after
        // Unpublish.
        PublishedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
        return true;
    }

    public void Unpublish()
    {
        // Unpublish and Archive leave PublishedAt as it was.
        Status = "Draft";
        IsPublished = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Archive()
    {
        // Archive works from any status, and Publish can later move an archived program straight
        // back to Published.
        Status = "Archived";
        IsPublished = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The counts are taken as given, with no check against the collections or for negative values.
    /// </summary>
    public void UpdateCounts(int moduleCount, int questionCount)
    {
        ModuleCount = moduleCount;
        QuestionCount = questionCount;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementEnrollment()
    {
        EnrollmentCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementCompletion()
    {
        CompletionCount++;
        UpdatedAt = DateTime.UtcNow;
    }
}
