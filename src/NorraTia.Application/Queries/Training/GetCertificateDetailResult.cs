/*
 * Result of the certificate detail query. It holds a success flag with an optional error message,
 * flat certificate fields such as exam scores and role statistics, and a per-module progress list.
 */
namespace NorraTia.Application.Queries.Training;

public class GetCertificateDetailResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    public Guid CertificateId { get; set; }
    public string CertificateNumber { get; set; }
    public string CertificationName { get; set; } = string.Empty;
    public string CertificationCode { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Tier { get; set; } = string.Empty;
    public string HolderName { get; set; } = string.Empty;
    public string? VerificationCode { get; set; }
    public decimal CurrentMultiplier { get; set; }
    public DateTime EnrolledAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public decimal? WrittenExamScore { get; set; }
    public decimal? PracticalExamScore { get; set; }
    public decimal? OverallScore { get; set; }
    public int ExamAttempts { get; set; }
    public decimal TotalHoursInRole { get; set; }
    public decimal SuccessRate { get; set; }
    public int TotalSessions { get; set; }
    public string? Specialization { get; set; }
    public string? CertificatePdfUrl { get; set; }
    /// <summary>
    /// Computed on each read rather than stored. It is false for both a null and an empty URL.
    /// </summary>
    public bool HasPdf => !string.IsNullOrEmpty(CertificatePdfUrl);

    /// <summary>
    /// Starts as an empty list, so callers can enumerate it without a null check unless it is
    /// explicitly set to null.
    /// </summary>
    public List<ModuleProgressSummary> Modules { get; set; } = new();
}

/// <summary>
/// One module's progress within the certificate. OrderIndex gives its position, and
/// KnowledgeCheckScore and CompletedAt stay null until those events occur.
/// </summary>
public class ModuleProgressSummary
{
    public Guid ModuleId { get; set; }
    public string Title { get; set; } = string.Empty;
    public int OrderIndex { get; set; }
    public decimal CompletionPercent { get; set; }
    public bool IsCompleted { get; set; }
    public decimal? KnowledgeCheckScore { get; set; }
    public DateTime? CompletedAt { get; set; }
}
