/*
 * Records the lifecycle of one pipeline run. Create opens it as "Running" with zeroed counts and
 * start times. Then either Complete or Fail closes it by stamping CompletedAt and computing
 * DurationSeconds from StartedAt. MarkNotificationSent is tracked separately and can be called at
 * any point. ShouldAlert recomputes the failure percentage from the stored counts and is true only
 * above 10 percent.
 */
namespace NorraTia.Domain.Entities;

public class DataPipelineRun
{
    public Guid Id { get; set; }
    
    public string RunType { get; set; } = string.Empty;
    public string TriggerType { get; set; } = string.Empty;
    public string Status { get; set; } = "Running"; // Running, Completed, Failed, PartialSuccess
    
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public decimal? DurationSeconds { get; set; }
    
    public string? ErrorMessage { get; set; }
    
    // Results
    public int TotalItems { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public int ItemsProcessed { get; set; }
    /// <summary>
    /// Stored as a percentage from 0 to 100, not as a fraction.
    /// </summary>
    public decimal FailureRate { get; set; }
    
    // Detailed results stored as JSON
    public string? ResultsJson { get; set; }
    
    // Notification tracking
    public bool NotificationSent { get; set; }
    public DateTime? NotificationSentAt { get; set; }
    
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    
    public static DataPipelineRun Create(string runType, string triggerType)
    {
        return new DataPipelineRun
        {
            Id = Guid.NewGuid(),
            RunType = runType,
            TriggerType = triggerType,
            StartedAt = DateTime.UtcNow,
            Status = "Running",
            TotalItems = 0,
            SuccessCount = 0,
            FailureCount = 0,
            ItemsProcessed = 0,
            NotificationSent = false,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }
    
    public void Complete(int totalItems, int successCount, int failureCount, int itemsProcessed, string? resultsJson = null)
    {
        CompletedAt = DateTime.UtcNow;
        // The duration is measured against StartedAt from Create, so a run reloaded with a default
        // StartedAt would get a huge duration.
        DurationSeconds = (decimal)(CompletedAt.Value - StartedAt).TotalSeconds;
        TotalItems = totalItems;
        SuccessCount = successCount;
        FailureCount = failureCount;
        ItemsProcessed = itemsProcessed;
        ResultsJson = resultsJson;
        // For example, 6 failures out of 40 items gives 6 / 40 * 100 = 15. A zero total gives 0
        // rather than dividing by zero.
        FailureRate = totalItems > 0 ? (decimal)failureCount / totalItems * 100 : 0;
        // No failures yields "Completed" even when successCount is also 0. Failures with no
        // successes yields "Failed", and a mix yields "PartialSuccess".
        Status = failureCount == 0 ? "Completed" : (successCount == 0 ? "Failed" : "PartialSuccess");
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Leaves the result counts and FailureRate untouched, so they keep whatever Create or an
    /// earlier Complete set.
    /// </summary>
    public void Fail(string errorMessage)
    {
        CompletedAt = DateTime.UtcNow;
        DurationSeconds = (decimal)(CompletedAt.Value - StartedAt).TotalSeconds;
        Status = "Failed";
        ErrorMessage = errorMessage;
        UpdatedAt = DateTime.UtcNow;
    }
    
    public void MarkNotificationSent()
    {
        NotificationSent = true;
        NotificationSentAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
    
    // Computed properties
    public bool ShouldAlert => TotalItems > 0 && ((decimal)FailureCount / TotalItems * 100) > 10;
}
