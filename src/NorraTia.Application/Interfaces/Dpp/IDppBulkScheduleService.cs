using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Service interface for bulk scheduling of social media posts via CSV or Excel import.
/// </summary>
public interface IDppBulkScheduleService
{
    /// <summary>
    /// Parse and validate a CSV or Excel file for bulk scheduling.
    /// </summary>
    Task<BulkScheduleValidationResult> ValidateFileAsync(
        Guid organizationId,
        Stream fileStream,
        string fileName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Execute bulk scheduling after validation.
    /// </summary>
    Task<BulkScheduleResult> ScheduleBulkPostsAsync(
        Guid organizationId,
        Guid userId,
        List<ValidatedBulkPost> validatedPosts,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Parse CSV stream into bulk posts.
    /// </summary>
    Task<List<BulkPostDto>> ParseCsvAsync(
        Stream stream,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Parse Excel stream into bulk posts.
    /// </summary>
    Task<List<BulkPostDto>> ParseExcelAsync(
        Stream stream,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// DTO representing a row from bulk schedule file.
/// </summary>
public class BulkPostDto
{
    /// <summary>
    /// Post content/caption.
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// Target platforms (parsed from comma-separated string).
    /// </summary>
    public List<DppPlatform> Platforms { get; set; } = new();

    /// <summary>
    /// Scheduled publish time.
    /// </summary>
    public DateTime ScheduledAt { get; set; }

    /// <summary>
    /// Media URLs to attach (optional).
    /// </summary>
    public List<string>? MediaUrls { get; set; }

    /// <summary>
    /// Content pillar category.
    /// </summary>
    public string? ContentPillar { get; set; }

    /// <summary>
    /// Hashtags to append.
    /// </summary>
    public string? Hashtags { get; set; }

    /// <summary>
    /// Link URL to include.
    /// </summary>
    public string? LinkUrl { get; set; }

    /// <summary>
    /// Row number from source file (for error reporting).
    /// </summary>
    public int RowNumber { get; set; }
}

/// <summary>
/// Result of validating a bulk schedule file.
/// </summary>
public class BulkScheduleValidationResult
{
    /// <summary>
    /// Total rows found in file.
    /// </summary>
    public int TotalRows { get; set; }

    /// <summary>
    /// Successfully validated posts.
    /// </summary>
    public List<ValidatedBulkPost> ValidPosts { get; set; } = new();

    /// <summary>
    /// Validation errors.
    /// </summary>
    public List<BulkPostValidationError> Errors { get; set; } = new();

    /// <summary>
    /// Non-blocking warnings.
    /// </summary>
    public List<BulkPostValidationWarning> Warnings { get; set; } = new();

    /// <summary>
    /// Whether validation passed without errors.
    /// </summary>
    public bool HasErrors => Errors.Count > 0;

    /// <summary>
    /// Whether validation passed and posts can be created.
    /// </summary>
    public bool CanProceed => ValidPosts.Count > 0;
}

/// <summary>
/// A validated bulk post ready for creation.
/// </summary>
public class ValidatedBulkPost
{
    /// <summary>
    /// Original row number.
    /// </summary>
    public int RowNumber { get; set; }

    /// <summary>
    /// Parsed post data.
    /// </summary>
    public BulkPostDto Post { get; set; } = new();

    /// <summary>
    /// Whether this post passed validation.
    /// </summary>
    public bool IsValid { get; set; } = true;
}

/// <summary>
/// Result of bulk scheduling operation.
/// </summary>
public class BulkScheduleResult
{
    /// <summary>
    /// Total posts requested.
    /// </summary>
    public int TotalRequested { get; set; }

    /// <summary>
    /// Successfully created posts.
    /// </summary>
    public int SuccessCount { get; set; }

    /// <summary>
    /// Posts that failed to create.
    /// </summary>
    public int FailureCount { get; set; }

    /// <summary>
    /// IDs of created posts.
    /// </summary>
    public List<Guid> CreatedPostIds { get; set; } = new();

    /// <summary>
    /// Details of failures.
    /// </summary>
    public List<BulkScheduleFailure> Failures { get; set; } = new();
}

/// <summary>
/// Details of a failed bulk post.
/// </summary>
public class BulkScheduleFailure
{
    /// <summary>
    /// Row number in source file.
    /// </summary>
    public int RowNumber { get; set; }

    /// <summary>
    /// Reason for failure.
    /// </summary>
    public string Reason { get; set; } = string.Empty;
}
