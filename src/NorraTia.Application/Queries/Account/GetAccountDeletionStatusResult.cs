namespace NorraTia.Application.Queries.Account;

/// <summary>
/// Result of deletion status query.
/// </summary>
public class GetAccountDeletionStatusResult
{
    /// <summary>
    /// Whether the operation succeeded.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Whether deletion is currently pending.
    /// </summary>
    public bool IsPending { get; set; }

    /// <summary>
    /// Scheduled deletion date (if pending).
    /// </summary>
    public DateTime? DeletionScheduledFor { get; set; }

    /// <summary>
    /// Days remaining until deletion (if pending).
    /// </summary>
    public int? DaysRemaining { get; set; }

    /// <summary>
    /// Number of items scheduled for deletion.
    /// </summary>
    public int ItemCount { get; set; }

    /// <summary>
    /// Number of photos scheduled for deletion.
    /// </summary>
    public int PhotoCount { get; set; }

    /// <summary>
    /// Number of layouts scheduled for deletion.
    /// </summary>
    public int LayoutCount { get; set; }

    /// <summary>
    /// Number of locations scheduled for deletion.
    /// </summary>
    public int LocationCount { get; set; }

    /// <summary>
    /// Number of documents scheduled for deletion.
    /// </summary>
    public int DocumentCount { get; set; }

    /// <summary>
    /// Error message if operation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }
}
