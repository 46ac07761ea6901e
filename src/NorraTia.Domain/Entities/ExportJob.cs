/*
 * Tracks one queued data export for an organisation as it moves from Queued to Processing and then
 * to Completed or Failed. It keeps a timestamp for each step and ends with either a download URL
 * and record count or an error message. Create applies the caller's id through OverrideId and
 * starts in Queued. Each Mark method sets State whatever its current value is.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class ExportJob : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;
    public ExportType Type { get; private set; }
    public ExportJobState State { get; private set; }
    public string UserEmail { get; private set; } = string.Empty;
    public string Format { get; private set; } = "json";
    public DateTime QueuedAt { get; private set; }
    public DateTime? StartedAt { get; private set; }
    public DateTime? CompletedAt { get; private set; }
    public string? DownloadUrl { get; private set; }
    public string? ErrorMessage { get; private set; }
    public int? RecordCount { get; private set; }
    
    private ExportJob() { }
    
    public static ExportJob Create(
        Guid id,
        Guid organizationId,
        ExportType type,
        string userEmail,
        string format = "json")
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required.", nameof(organizationId));
            
        if (string.IsNullOrWhiteSpace(userEmail))
            throw new ArgumentException("User email is required.", nameof(userEmail));
        
        // A blank format falls back to "json", while any other value, such as "CSV", is stored as
        // given without changing its case.
        var job = new ExportJob
        {
            OrganizationId = organizationId,
            Type = type,
            State = ExportJobState.Queued,
            UserEmail = userEmail,
            Format = string.IsNullOrWhiteSpace(format) ? "json" : format,
            QueuedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        
        job.OverrideId(id, null);
        
        return job;
    }
    
    public void MarkAsProcessing()
    {
        State = ExportJobState.Processing;
        // Calling this again overwrites StartedAt with the newer time.
        StartedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
    
    public void MarkAsCompleted(string downloadUrl, int recordCount)
    {
        if (string.IsNullOrWhiteSpace(downloadUrl))
            throw new ArgumentException("Download URL is required.", nameof(downloadUrl));
            
        State = ExportJobState.Completed;
        DownloadUrl = downloadUrl;
        // Any int is accepted, including 0.
        RecordCount = recordCount;
        CompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
    
    public void MarkAsFailed(string errorMessage)
    {
        if (string.IsNullOrWhiteSpace(errorMessage))
            throw new ArgumentException("Error message is required.", nameof(errorMessage));
            
        State = ExportJobState.Failed;
        ErrorMessage = errorMessage;
        // CompletedAt is also set on failure, so it marks the end of the job either way. StartedAt
        // is untouched, so a job failed straight from Queued has no StartedAt.
        CompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
