using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a batch catalog upload/processing job.
/// Supports three modes: Batch (queue + async), Rapid (real-time sync), Telegram.
/// </summary>
public class BatchCatalogJob : BaseEntity, ITenantEntity
{
    // Tenant isolation
    public Guid OrganizationId { get; set; }

    // Job info
    public string? Name { get; private set; }
    public CatalogMode Mode { get; private set; }
    public BatchCatalogStatus Status { get; private set; }

    // Progress tracking
    public int TotalItems { get; private set; }
    public int ProcessedItems { get; private set; }
    public int FailedItems { get; private set; }
    /// <summary>
    /// Derived, not stored: counts items neither processed nor failed. It goes negative if the
    /// processed and failed increments outrun TotalItems, since nothing here checks them against
    /// it.
    /// </summary>
    public int PendingItems => TotalItems - ProcessedItems - FailedItems;

    // Timing
    public DateTime? StartedAt { get; private set; }
    public DateTime? CompletedAt { get; private set; }

    // Cost tracking
    public decimal TotalCost { get; private set; }

    // Session (for Rapid/Telegram grouping)
    public string? SessionId { get; private set; }

    // AI frame extraction hints (user provided knowledge)
    public IdentificationSystem? IdentificationSystemHint { get; private set; }
    public string? CountryCodeHint { get; private set; }

    // Error tracking
    public string? ErrorMessage { get; private set; }

    // Prompt version tracking
    public int? PromptVersionId { get; private set; }
    public int? PromptVersionNumber { get; private set; }
    public string? SystemPromptSnapshot { get; private set; }
    public string? UserPromptSnapshot { get; private set; }

    // Telegram-specific (null for web modes)
    public long? TelegramChatId { get; private set; }
    public TelegramSessionMode? TelegramSessionMode { get; private set; }

    // Navigation
    public virtual ICollection<BatchCatalogItem> Items { get; private set; } = new List<BatchCatalogItem>();

    // EF Constructor
    private BatchCatalogJob() { }

    /// <summary>
    /// Create a job for web batch upload mode.
    /// </summary>
    public static BatchCatalogJob CreateBatchUpload(
        Guid organizationId,
        string? name = null,
        IdentificationSystem? identificationSystem = null,
        string? countryCode = null)
    {
        return new BatchCatalogJob
        {
            OrganizationId = organizationId,
            Name = name,
            Mode = CatalogMode.Batch,
            Status = BatchCatalogStatus.Created,
            IdentificationSystemHint = identificationSystem,
            CountryCodeHint = countryCode
        };
    }

    /// <summary>
    /// Create a job for rapid capture mode (synchronous processing).
    /// </summary>
    public static BatchCatalogJob CreateRapidCapture(
        Guid organizationId,
        string? sessionId = null,
        IdentificationSystem? identificationSystem = null,
        string? countryCode = null)
    {
        // One timestamp is read once so the name reflects job creation time in UTC; the "h:mm tt"
        // format follows the current culture's AM/PM designators.
        var now = DateTime.UtcNow;
        return new BatchCatalogJob
        {
            OrganizationId = organizationId,
            Mode = CatalogMode.Rapid,
            Status = BatchCatalogStatus.Created,
            Name = $"Rapid Capture - {now:MMM d, h:mm tt}",
            SessionId = sessionId ?? Guid.NewGuid().ToString("N"),
            IdentificationSystemHint = identificationSystem,
            CountryCodeHint = countryCode
        };
    }

    /// <summary>
    /// Create a job for Telegram photo processing.
    /// </summary>
    public static BatchCatalogJob CreateTelegram(
        Guid organizationId,
        long telegramChatId,
        TelegramSessionMode sessionMode,
        IdentificationSystem? identificationSystem = null,
        string? countryCode = null)
    {
        var now = DateTime.UtcNow;
        var sessionType = sessionMode == Enums.TelegramSessionMode.Single ? "Quick Capture" : "Batch Session";
        return new BatchCatalogJob
        {
            OrganizationId = organizationId,
            Mode = CatalogMode.Telegram,
            Status = BatchCatalogStatus.Created,
            Name = $"Casey {sessionType} - {now:MMM d, h:mm tt}",
            SessionId = $"telegram_{telegramChatId}_{now.Ticks}",
            TelegramChatId = telegramChatId,
            TelegramSessionMode = sessionMode,
            IdentificationSystemHint = identificationSystem,
            CountryCodeHint = countryCode
        };
    }

    /// <summary>
    /// Start accepting uploads.
    /// </summary>
    public void StartUploading()
    {
        // Only a fresh job moves to Uploading; calling this again, or later, is a silent no-op
        // rather than an error.
        if (Status == BatchCatalogStatus.Created)
        {
            Status = BatchCatalogStatus.Uploading;
            StartedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Start processing uploaded images.
    /// </summary>
    public void StartProcessing()
    {
        // Processing may be entered straight from Created (rapid/sync use), skipping Uploading.
        if (Status == BatchCatalogStatus.Uploading || Status == BatchCatalogStatus.Created)
        {
            Status = BatchCatalogStatus.Processing;
            // Keeps the original start time when StartUploading already set it.
            StartedAt ??= DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Increment total item count when a new image is added.
    /// </summary>
    public void IncrementTotalItems()
    {
        TotalItems++;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Increment processed count when an item completes successfully.
    /// </summary>
    public void IncrementProcessedItems()
    {
        ProcessedItems++;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Increment failed count when an item fails.
    /// </summary>
    public void IncrementFailedItems()
    {
        FailedItems++;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Add cost to the total.
    /// </summary>
    public void AddCost(decimal cost)
    {
        TotalCost += cost;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Mark extraction complete and ready for user review/accept.
    /// </summary>
    public void MarkReviewReady()
    {
        // Sets the same Completed status as MarkCompleted; nothing on the entity tells a
        // review-ready job from a finished one.
        Status = BatchCatalogStatus.Completed;
        CompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Mark job as complete (batch/telegram modes).
    /// </summary>
    public void MarkCompleted()
    {
        // Unlike the Start methods, this and the other terminal transitions apply from any status,
        // including an already terminal one, and overwrite CompletedAt.
        Status = BatchCatalogStatus.Completed;
        CompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Mark job as failed.
    /// </summary>
    public void MarkFailed(string error)
    {
        Status = BatchCatalogStatus.Failed;
        ErrorMessage = error;
        CompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Cancel the job.
    /// </summary>
    public void Cancel(string? reason = null)
    {
        Status = BatchCatalogStatus.Cancelled;
        // A blank reason leaves any earlier ErrorMessage in place.
        if (!string.IsNullOrWhiteSpace(reason))
            ErrorMessage = reason;
        CompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Set error message without changing status.
    /// </summary>
    public void SetErrorMessage(string message)
    {
        ErrorMessage = message;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Set prompt version used for this job (captured at job creation).
    /// </summary>
    public void SetPromptTracking(int? promptVersionId, int? versionNumber, string? systemPrompt, string? userPrompt)
    {
        PromptVersionId = promptVersionId;
        PromptVersionNumber = versionNumber;
        SystemPromptSnapshot = systemPrompt;
        UserPromptSnapshot = userPrompt;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Calculate progress percentage.
    /// </summary>
    public decimal CalculateProgress()
    {
        if (TotalItems == 0) return 0;
        // Counts failed items as done, so a job with 10 items, 6 processed and 2 failed reports
        // 80.
        return (decimal)(ProcessedItems + FailedItems) / TotalItems * 100;
    }

    /// <summary>
    /// Calculate success rate percentage.
    /// </summary>
    public decimal CalculateSuccessRate()
    {
        var completed = ProcessedItems + FailedItems;
        if (completed == 0) return 0;
        // Rate is over finished items only: 6 processed, 2 failed gives 75, regardless of items
        // still pending.
        return (decimal)ProcessedItems / completed * 100;
    }

    /// <summary>
    /// Whether this job is in a terminal state (completed/failed/cancelled).
    /// </summary>
    public bool IsComplete => Status is BatchCatalogStatus.Completed or BatchCatalogStatus.Failed or BatchCatalogStatus.Cancelled;

    /// <summary>
    /// Whether the job is actively running.
    /// </summary>
    public bool IsActive => Status is BatchCatalogStatus.Created or BatchCatalogStatus.Uploading or BatchCatalogStatus.Processing;
}
