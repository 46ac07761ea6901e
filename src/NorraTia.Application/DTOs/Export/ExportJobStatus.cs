using NorraTia.Domain.Entities;

namespace NorraTia.Application.DTOs.Export;

/// <summary>
/// Where a queued CSV export stands, and its download link once it is done.
/// </summary>
public class ExportJobStatus
{
    public Guid JobId { get; set; }
    public ExportJobState State { get; set; }
    public string? DownloadUrl { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public int? RecordCount { get; set; }
}
