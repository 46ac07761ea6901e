/*
 * Stores one captured paper form for an organization and an operating session: the image file and
 * its stored location, the fields read from it (order details or bulletin text), the raw extracted
 * JSON and model response, and a review trail. Create builds the record in the "Captured" status
 * with a UTC creation time. MarkReviewed, MarkApplied and Reject then rewrite Status and the
 * update stamps. None of these methods checks the current Status, so callers decide which moves
 * are allowed.
 */
using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Simulation;

public class CapturedFormEntry : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid SessionId { get; private set; }
    public string QrSerial { get; private set; }
    public string FormType { get; private set; } = string.Empty;
    public string FormTypeDisplayName { get; private set; }
    public string FileName { get; private set; } = string.Empty;
    public string StoredImageUrl { get; private set; }
    public decimal Confidence { get; private set; }
    public long ProcessingTimeMs { get; private set; }

    // DPR-specific
    public string FormNumber { get; private set; }
    public string TrainDesignation { get; private set; }
    public string TimeIssued { get; private set; }
    public string DispatcherName { get; private set; }
    public string OperatorName { get; private set; }

    // Bulletin-specific
    public string BodyText { get; private set; }

    // Raw data
    public string ExtractedDataJson { get; private set; }
    public string RawAiResponse { get; private set; }

    // Review
    public string ReviewedByUserId { get; private set; }
    public DateTime? ReviewedAtUtc { get; private set; }
    public string ReviewNotes { get; private set; }

    /// <summary>
    /// Status is a plain string, and inside this class only Create and the three marking methods
    /// assign it.
    /// </summary>
    public string Status { get; private set; } = "Captured"; // Captured, Reviewed, Applied, Rejected

    public virtual OperatingSession Session { get; private set; }

    /// <summary>
    /// Private, so code outside the class has to build entries through Create.
    /// </summary>
    private CapturedFormEntry() { }

    public static CapturedFormEntry Create(
        Guid organizationId,
        Guid sessionId,
        string qrSerial,
        string formType,
        string formTypeDisplayName,
        string fileName,
        string storedImageUrl,
        decimal confidence,
        long processingTimeMs,
        string formNumber,
        string trainDesignation,
        string timeIssued,
        string dispatcherName,
        string operatorName,
        string bodyText,
        string extractedDataJson,
        string rawAiResponse,
        string createdBy = null)
    {
        // Status is set again here, although the initializer already gives "Captured", so a new
        // entry starts in that state whatever the property default is.
        return new CapturedFormEntry
        {
            OrganizationId = organizationId,
            SessionId = sessionId,
            QrSerial = qrSerial,
            FormType = formType,
            FormTypeDisplayName = formTypeDisplayName,
            FileName = fileName,
            StoredImageUrl = storedImageUrl,
            Confidence = confidence,
            ProcessingTimeMs = processingTimeMs,
            FormNumber = formNumber,
            TrainDesignation = trainDesignation,
            TimeIssued = timeIssued,
            DispatcherName = dispatcherName,
            OperatorName = operatorName,
            BodyText = bodyText,
            ExtractedDataJson = extractedDataJson,
            RawAiResponse = rawAiResponse,
            Status = "Captured",
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    /// <summary>
    /// ReviewedAtUtc and UpdatedAt each read DateTime.UtcNow on their own, so the two values can
    /// differ slightly. Unlike MarkApplied, this method leaves UpdatedBy unchanged.
    /// </summary>
    public void MarkReviewed(string userId, string notes = null)
    {
        Status = "Reviewed";
        ReviewedByUserId = userId;
        ReviewedAtUtc = DateTime.UtcNow;
        ReviewNotes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Only Status and the audit stamps change here. Any earlier reviewer, time and notes stay on
    /// the record.
    /// </summary>
    public void MarkApplied(string updatedBy = null)
    {
        Status = "Applied";
        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }

    /// <summary>
    /// This writes the same review fields as MarkReviewed and stores the reason in ReviewNotes, so
    /// a reviewed entry and a rejected one differ only in Status.
    /// </summary>
    public void Reject(string userId, string reason = null)
    {
        Status = "Rejected";
        ReviewedByUserId = userId;
        ReviewedAtUtc = DateTime.UtcNow;
        ReviewNotes = reason;
        UpdatedAt = DateTime.UtcNow;
    }
}
