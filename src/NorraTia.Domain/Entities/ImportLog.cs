/*
 * Records one file import for an organization. Create stamps the file details, import type and
 * duplicate handling with a start time, and MarkCompleted later fills in the outcome counts, error
 * details and elapsed time. Column mappings can be attached separately. All JSON fields are kept
 * as opaque strings and are not parsed here.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Records the history and outcome of ZIP/CSV data imports.
/// </summary>
public class ImportLog : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    public Guid UserId { get; private set; }
    public string FileName { get; private set; } = string.Empty;
    public long FileSizeBytes { get; private set; }

    // Import type
    public string ImportType { get; private set; } = string.Empty;

    // Duplicate handling (defaults to Skip)
    public string DuplicateHandling { get; private set; } = "Skip";

    // Result
    public bool Success { get; private set; }
    public int TotalRows { get; private set; }
    public int CreatedCount { get; private set; }
    public int UpdatedCount { get; private set; }
    public int SkippedCount { get; private set; }
    public int ErrorCount { get; private set; }

    // Errors (JSON array of validation errors)
    public string? ErrorMessage { get; private set; }
    public string? ValidationErrorsJson { get; private set; }

    // Timing
    public DateTime StartedAt { get; private set; }
    public DateTime? CompletedAt { get; private set; }
    public long? DurationMs { get; private set; }

    // Column mapping (JSON: { "fieldName": "csvColumnName", ... })
    public string? ColumnMappingsJson { get; private set; }

    private ImportLog() { } // EF Core constructor

    /// <summary>
    /// Stores its arguments as passed, without validation. StartedAt is read from the clock here,
    /// so the measured duration runs from this call to MarkCompleted.
    /// </summary>
    public static ImportLog Create(
        Guid organizationId,
        Guid userId,
        string fileName,
        long fileSizeBytes,
        string importType,
        string duplicateHandling)
    {
        return new ImportLog
        {
            OrganizationId = organizationId,
            UserId = userId,
            FileName = fileName,
            FileSizeBytes = fileSizeBytes,
            ImportType = importType,
            DuplicateHandling = duplicateHandling,
            StartedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Counts and messages are stored as passed, and nothing here checks that they add up to
    /// totalRows. DurationMs is the truncated millisecond gap from StartedAt: started at
    /// 12:00:00.000 and completed at 12:00:02.5007, it stores 2500. A second call overwrites
    /// everything and measures again from the same StartedAt.
    /// </summary>
    public void MarkCompleted(
        bool success,
        int totalRows,
        int createdCount,
        int updatedCount,
        int skippedCount,
        int errorCount,
        string? errorMessage = null,
        string? validationErrorsJson = null)
    {
        Success = success;
        TotalRows = totalRows;
        CreatedCount = createdCount;
        UpdatedCount = updatedCount;
        SkippedCount = skippedCount;
        ErrorCount = errorCount;
        ErrorMessage = errorMessage;
        ValidationErrorsJson = validationErrorsJson;
        CompletedAt = DateTime.UtcNow;
        DurationMs = (long)(CompletedAt.Value - StartedAt).TotalMilliseconds;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetColumnMappings(string columnMappingsJson)
    {
        ColumnMappingsJson = columnMappingsJson;
        UpdatedAt = DateTime.UtcNow;
    }
}
