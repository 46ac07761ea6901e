using NorraTia.Domain.Identity;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Tracks user progress through a specific certification module.
/// Records video progress, quiz scores, and completion status.
/// </summary>
public class ModuleProgress : BaseEntity
{
    /// <summary>
    /// Certificate this progress belongs to.
    /// </summary>
    public Guid CertificateId { get; private set; }
    public virtual Certificate Certificate { get; private set; } = null!;

    /// <summary>
    /// Module being tracked.
    /// </summary>
    public Guid ModuleId { get; private set; }
    public virtual CertificationModule Module { get; private set; } = null!;

    /// <summary>
    /// User who is taking the module.
    /// </summary>
    public Guid UserId { get; private set; }
    public virtual ApplicationUser User { get; private set; } = null!;

    /// <summary>
    /// Current progress status for this module.
    /// </summary>
    public ModuleProgressStatus Status { get; private set; }

    /// <summary>
    /// When the user first accessed this module.
    /// </summary>
    public DateTime? StartedAt { get; private set; }

    /// <summary>
    /// When the module was completed.
    /// </summary>
    public DateTime? CompletedAt { get; private set; }

    /// <summary>
    /// When the user last interacted with this module.
    /// </summary>
    public DateTime? LastAccessedAt { get; private set; }

    /// <summary>
    /// Total time spent on this module in seconds.
    /// </summary>
    public int TimeSpentSeconds { get; private set; }

    /// <summary>
    /// Last video playback position in seconds (for resume).
    /// </summary>
    public int VideoPositionSeconds { get; private set; }

    /// <summary>
    /// Video completion percentage (0-100).
    /// </summary>
    public decimal VideoCompletionPercent { get; private set; }

    /// <summary>
    /// Number of knowledge check attempts.
    /// </summary>
    public int KnowledgeCheckAttempts { get; private set; }

    /// <summary>
    /// Best knowledge check score achieved.
    /// </summary>
    public decimal? KnowledgeCheckScore { get; private set; }

    /// <summary>
    /// JSON representation of user answers for the most recent attempt.
    /// </summary>
    public string? KnowledgeCheckAnswersJson { get; private set; }

    /// <summary>
    /// User's notes on this module (JSON array).
    /// </summary>
    public string? UserNotesJson { get; private set; }

    /// <summary>
    /// User's bookmarked timestamps (JSON array).
    /// </summary>
    public string? BookmarksJson { get; private set; }

    // Private constructor for EF Core
    private ModuleProgress() { }

    /// <summary>
    /// Create a new module progress record.
    /// </summary>
    public static ModuleProgress Create(Guid certificateId, Guid moduleId, Guid userId)
    {
        // Progress starts NotStarted with StartedAt unset; Start or the first video update sets
        // it.
        return new ModuleProgress
        {
            CertificateId = certificateId,
            ModuleId = moduleId,
            UserId = userId,
            Status = ModuleProgressStatus.NotStarted,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Mark module as started/in progress.
    /// </summary>
    public void Start()
    {
        // StartedAt is set only on the first move out of NotStarted, so repeated visits keep the
        // original start time.
        if (Status == ModuleProgressStatus.NotStarted)
        {
            Status = ModuleProgressStatus.InProgress;
            StartedAt = DateTime.UtcNow;
        }
        LastAccessedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update video progress.
    /// </summary>
    public void UpdateVideoProgress(int positionSeconds, decimal completionPercent, int additionalTimeSeconds)
    {
        VideoPositionSeconds = positionSeconds;
        // The percentage is capped at 100 but not floored, so -5 is stored as -5. The position is
        // stored as given, even if it moves backwards.
        VideoCompletionPercent = Math.Min(100, completionPercent);
        // Time adds up across calls; pass only the seconds since the last update, or time is
        // counted twice.
        TimeSpentSeconds += additionalTimeSeconds;
        LastAccessedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;

        // A video update also counts as starting the module, so Start need not be called first.
        if (Status == ModuleProgressStatus.NotStarted)
        {
            Status = ModuleProgressStatus.InProgress;
            StartedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Record a knowledge check attempt.
    /// </summary>
    public void RecordKnowledgeCheck(decimal score, string answersJson)
    {
        KnowledgeCheckAttempts++;
        // The answers always come from the latest attempt, while the score keeps the best one:
        // scores of 80 then 60 keep 80 with the answers from the 60 attempt.
        KnowledgeCheckAnswersJson = answersJson;
        
        if (!KnowledgeCheckScore.HasValue || score > KnowledgeCheckScore.Value)
        {
            KnowledgeCheckScore = score;
        }

        LastAccessedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Mark module as completed.
    /// </summary>
    public void Complete()
    {
        // Complete can be called from any status and raises the event every time it is called, so
        // repeated calls raise repeated events.
        Status = ModuleProgressStatus.Completed;
        CompletedAt = DateTime.UtcNow;
        VideoCompletionPercent = 100;
        LastAccessedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;

        // Event handlers receive the entity itself, so they see its state when they run, not a
        // copy.
        AddDomainEvent(new ModuleCompletedEvent(this));
    }

    /// <summary>
    /// Skip this module.
    /// </summary>
    public void Skip()
    {
        // Skip leaves StartedAt and the scores as they are.
        Status = ModuleProgressStatus.Skipped;
        LastAccessedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update user notes.
    /// </summary>
    public void SetNotes(string notesJson)
    {
        UserNotesJson = notesJson;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update bookmarks.
    /// </summary>
    public void SetBookmarks(string bookmarksJson)
    {
        BookmarksJson = bookmarksJson;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Reset this module's progress (for retaking).
    /// </summary>
    public void Reset()
    {
        // Reset clears progress and quiz history but keeps notes, bookmarks and LastAccessedAt.
        Status = ModuleProgressStatus.NotStarted;
        StartedAt = null;
        CompletedAt = null;
        VideoPositionSeconds = 0;
        VideoCompletionPercent = 0;
        TimeSpentSeconds = 0;
        KnowledgeCheckAttempts = 0;
        KnowledgeCheckScore = null;
        KnowledgeCheckAnswersJson = null;
        UpdatedAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Domain event raised when a module is completed.
/// </summary>
public class ModuleCompletedEvent : IDomainEvent
{
    public ModuleProgress Progress { get; }
    public DateTime OccurredAt { get; }

    public ModuleCompletedEvent(ModuleProgress progress)
    {
        Progress = progress;
        // OccurredAt is the moment the event object is created.
        OccurredAt = DateTime.UtcNow;
    }
}
