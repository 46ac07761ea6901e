/*
 * Holds user-submitted bug reports with browser diagnostics, triage state, public-release details
 * and engagement counters, and groups recurring production exceptions by fingerprint. Create
 * checks the inputs, normalizes them, and derives the priority from the severity. The other
 * methods change status, counters and notes in place and stamp UpdatedAt. RecordOccurrence and
 * ReopenAsRegression write their history through AddInternalNote, so InternalNotes grows as an
 * appended log. BugReportComment stores comments on a report, and a reply points to its parent
 * comment.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class BugReport : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid ReportedByUserId { get; private set; }
    public string Title { get; private set; } = string.Empty;
    public string Description { get; private set; } = string.Empty;
    public string Category { get; private set; } = string.Empty;
    /// <summary>
    /// Severity and Status are lowercase strings, not enums. Every comparison in this class is
    /// against lowercase literals, so values written elsewhere must already be lowercase.
    /// </summary>
    public string Severity { get; private set; } = "medium";
    public string Status { get; private set; } = "new";
    public string? PageUrl { get; private set; }
    public string? BrowserInfo { get; private set; }
    public string? ViewportSize { get; private set; }
    public string? ConsoleErrors { get; private set; }
    public string? NetworkFailures { get; private set; }
    public string? UserBreadcrumbs { get; private set; }
    public string? LocalStorageSnapshot { get; private set; }
    public string? PerformanceMetrics { get; private set; }
    public string? ScreenshotBlobUrl { get; private set; }
    public string? ScreenshotThumbnailUrl { get; private set; }
    public Guid? AssignedTo { get; private set; }
    public DateTime? ResolvedAt { get; private set; }
    public string? Resolution { get; private set; }
    public string? InternalNotes { get; private set; }
    public string? LinkedIssueUrl { get; private set; }
    public string? RelatedBugReportIds { get; private set; }
    /// <summary>
    /// Starts at 50 to match the default "medium" severity. CalculatePriority, UpdatePriority and
    /// ReopenAsRegression keep it within 0 to 100.
    /// </summary>
    public int Priority { get; private set; } = 50; // 0-100, higher = more important
    // Public updates and engagement fields
    public bool IsPublic { get; private set; }
    public string? FixedInVersion { get; private set; }
    public string? FixedInBuild { get; private set; }
    public string? ReleaseNotesUrl { get; private set; }
    public string? SanitizedDescription { get; private set; }
    public int MeTooCount { get; private set; }
    public int FollowerCount { get; private set; }
    public int CommentCount { get; private set; }

    // Exception fingerprinting & regression tracking
    /// <summary>
    /// Stable fingerprint of the originating exception.
    /// Used to dedup/group runtime exceptions.
    /// </summary>
    public string? ExceptionFingerprint { get; private set; }

    /// <summary>
    /// Number of times this bug has been observed in production (auto-incremented on each matching exception).
    /// </summary>
    public int OccurrenceCount { get; private set; }

    /// <summary>
    /// UTC timestamp of the most recent exception occurrence linked to this report.
    /// </summary>
    public DateTime? LastOccurredAt { get; private set; }

    /// <summary>
    /// Number of times a resolved/closed/wont_fix bug was automatically re-opened because the same
    /// fingerprint recurred after the fix was released.
    /// </summary>
    public int RegressionCount { get; private set; }

    public virtual Organization Organization { get; private set; } = null!;

    private BugReport() { }

    public static BugReport Create(
        Guid organizationId,
        Guid reportedByUserId,
        string title,
        string description,
        string category,
        string severity,
        BugReportContext? context = null)
    {
        // A null, empty or whitespace-only title or description throws. The values are trimmed
        // only after these checks pass.
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Title is required", nameof(title));
        
        if (string.IsNullOrWhiteSpace(description))
            throw new ArgumentException("Description is required", nameof(description));

        // Priority is computed from the raw severity argument, but its mapping gives the same
        // result as ValidateSeverity. "HIGH" becomes severity "high" with priority 75, and
        // "urgent" becomes "medium" with priority 50. A blank category becomes "other", and any
        // other category is lowercased.
        var bugReport = new BugReport
        {
            OrganizationId = organizationId,
            ReportedByUserId = reportedByUserId,
            Title = title.Trim(),
            Description = description.Trim(),
            Category = string.IsNullOrWhiteSpace(category) ? "other" : category.ToLower(),
            Severity = ValidateSeverity(severity),
            Status = "new",
            Priority = CalculatePriority(severity),
            CreatedAt = DateTime.UtcNow
        };

        // When no context is given, every diagnostic field stays null.
        if (context != null)
        {
            bugReport.PageUrl = context.PageUrl;
            bugReport.BrowserInfo = context.BrowserInfo;
            bugReport.ViewportSize = context.ViewportSize;
            bugReport.ConsoleErrors = context.ConsoleErrors;
            bugReport.NetworkFailures = context.NetworkFailures;
            bugReport.UserBreadcrumbs = context.UserBreadcrumbs;
            bugReport.LocalStorageSnapshot = context.LocalStorageSnapshot;
            bugReport.PerformanceMetrics = context.PerformanceMetrics;
        }

        return bugReport;
    }

    /// <summary>
    /// Null becomes "medium". Input is lowercased, so "Low" becomes "low". Any value outside the
    /// four known levels also falls back to "medium".
    /// </summary>
    private static string ValidateSeverity(string severity)
    {
        var normalized = severity?.ToLower() ?? "medium";
        return normalized is "critical" or "high" or "medium" or "low" 
            ? normalized 
            : "medium";
    }

    /// <summary>
    /// Unknown or null severities map to 50, which matches the "medium" that ValidateSeverity
    /// stores for them.
    /// </summary>
    private static int CalculatePriority(string severity)
    {
        return severity?.ToLower() switch
        {
            "critical" => 100,
            "high" => 75,
            "medium" => 50,
            "low" => 25,
            _ => 50
        };
    }

    /// <summary>
    /// The check is case-insensitive, and the stored value is lowercased: "Resolved" is accepted
    /// and saved as "resolved". A null status throws a NullReferenceException from ToLower before
    /// the validity check runs.
    /// </summary>
    public void UpdateStatus(string status, string? resolution = null)
    {
        var validStatuses = new[] { "new", "triaged", "in_progress", "resolved", "closed", "duplicate", "wont_fix" };
        if (!validStatuses.Contains(status.ToLower()))
            throw new ArgumentException($"Invalid status: {status}");

        Status = status.ToLower();

        // Only "resolved" and "closed" stamp ResolvedAt and overwrite Resolution, even with null.
        // Moving to any other status leaves an earlier ResolvedAt in place.
        if (Status is "resolved" or "closed")
        {
            ResolvedAt = DateTime.UtcNow;
            Resolution = resolution;
        }

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Assigning someone promotes a "new" report to "triaged". Clearing the assignee with null
    /// never moves the status back.
    /// </summary>
    public void AssignToUser(Guid? userId)
    {
        AssignedTo = userId;
        if (Status == "new" && userId.HasValue)
        {
            Status = "triaged";
        }
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Omitting the thumbnail clears any earlier thumbnail URL, because both fields are always
    /// overwritten.
    /// </summary>
    public void SetScreenshot(string blobUrl, string? thumbnailUrl = null)
    {
        ScreenshotBlobUrl = blobUrl;
        ScreenshotThumbnailUrl = thumbnailUrl;
        UpdatedAt = DateTime.UtcNow;
    }

    public void AddInternalNote(string note)
    {
        // Notes are joined with a blank-line, dash, blank-line separator. Adding "a" and then "b"
        // yields "a\n\n---\n\nb".
        InternalNotes = string.IsNullOrEmpty(InternalNotes) 
            ? note 
            : $"{InternalNotes}\n\n---\n\n{note}";
        UpdatedAt = DateTime.UtcNow;
    }

    public void LinkToIssue(string issueUrl)
    {
        LinkedIssueUrl = issueUrl;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Out-of-range input is clamped, not rejected: 150 is stored as 100 and -5 as 0.
    /// </summary>
    public void UpdatePriority(int priority)
    {
        Priority = Math.Clamp(priority, 0, 100);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets the status directly rather than going through UpdateStatus, so Resolution keeps its
    /// previous value.
    /// </summary>
    public void MarkAsFixed(string version, string? build = null, string? releaseNotesUrl = null)
    {
        Status = "resolved";
        FixedInVersion = version;
        FixedInBuild = build;
        ReleaseNotesUrl = releaseNotesUrl;
        ResolvedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// SanitizedDescription is replaced on every call. Calling with only the flag therefore clears
    /// it.
    /// </summary>
    public void SetPublicVisibility(bool isPublic, string? sanitizedDescription = null)
    {
        IsPublic = isPublic;
        SanitizedDescription = sanitizedDescription;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update engagement counters (bulk update from service layer)
    /// </summary>
    public void UpdateEngagementCounts(int meTooCount, int followerCount, int commentCount)
    {
        // These values are stored as given. Unlike the decrement methods, this method does not
        // hold them at zero or above.
        MeTooCount = meTooCount;
        FollowerCount = followerCount;
        CommentCount = commentCount;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Increment ME TOO count (when a user confirms they have the same issue)
    /// </summary>
    public void IncrementMeTooCount()
    {
        MeTooCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Decrement ME TOO count (when a user removes their confirmation)
    /// </summary>
    public void DecrementMeTooCount()
    {
        // Holds the count at zero or above, so an extra removal leaves it at 0.
        if (MeTooCount > 0)
            MeTooCount--;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Increment follower count (when a user follows this bug for updates)
    /// </summary>
    public void IncrementFollowerCount()
    {
        FollowerCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Decrement follower count (when a user unfollows this bug)
    /// </summary>
    public void DecrementFollowerCount()
    {
        if (FollowerCount > 0)
            FollowerCount--;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Increment comment count (when a new comment is added)
    /// </summary>
    public void IncrementCommentCount()
    {
        CommentCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Record an occurrence of this exception in production.
    /// Increments OccurrenceCount and updates LastOccurredAt.
    /// </summary>
    public void RecordOccurrence(string? correlationId = null)
    {
        // The note quotes the count after the increment, so the third occurrence is logged as
        // "#3". The "u" format writes a sortable UTC timestamp. No note is added when the
        // correlation id is null or empty.
        OccurrenceCount++;
        LastOccurredAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;

        if (!string.IsNullOrEmpty(correlationId))
        {
            AddInternalNote($"[Auto] Occurrence #{OccurrenceCount} at {DateTime.UtcNow:u} — CorrelationId: {correlationId}");
        }
    }

    /// <summary>
    /// Record a regression: a previously resolved/closed/wont_fix bug has recurred.
    /// Resets status to 'new', bumps the occurrence count, promotes to critical severity,
    /// and records the history in InternalNotes.
    /// </summary>
    public void ReopenAsRegression(string? correlationId = null)
    {
        // The previous status is captured before it is overwritten, so the note can say which
        // state the report was reopened from. ResolvedAt is cleared, but Resolution and the
        // fixed-in fields keep their values.
        var oldStatus = Status;
        Status = "new";
        Severity = "critical";
        Priority = 100;
        RegressionCount++;
        OccurrenceCount++;
        LastOccurredAt = DateTime.UtcNow;
        ResolvedAt = null;
        UpdatedAt = DateTime.UtcNow;

        var note = $"[Auto] REGRESSION detected — reopened from '{oldStatus}' at {DateTime.UtcNow:u}.";
        if (!string.IsNullOrEmpty(correlationId))
            note += $" CorrelationId: {correlationId}";
        // The regression number is added only from the second regression on. The first reopening
        // records just the old status.
        if (RegressionCount > 1)
            note += $" This is regression #{RegressionCount}.";

        AddInternalNote(note);
    }

    /// <summary>
    /// Set the exception fingerprint for deduplication.
    /// </summary>
    public void SetExceptionFingerprint(string fingerprint)
    {
        // Unlike the other mutators, this method does not update UpdatedAt.
        ExceptionFingerprint = fingerprint;
    }
}

/// <summary>
/// Value object for bug report diagnostic context.
/// Used as a parameter object to keep Create() signature clean.
/// </summary>
public record BugReportContext(
    string? PageUrl,
    string? BrowserInfo,
    string? ViewportSize,
    string? ConsoleErrors,
    string? NetworkFailures,
    string? UserBreadcrumbs,
    string? LocalStorageSnapshot,
    string? PerformanceMetrics);

/// <summary>
/// Stores a comment on a bug report. ParentCommentId and Replies form the thread, and IsFromAdmin
/// marks comments written by staff.
/// </summary>
public class BugReportComment : BaseEntity, ITenantEntity
{
    public Guid BugReportId { get; private set; }
    public Guid UserId { get; private set; }
    public Guid OrganizationId { get; set; }
    public string Content { get; private set; } = string.Empty;
    public bool IsFromAdmin { get; private set; }
    public Guid? ParentCommentId { get; private set; }
    
    public virtual BugReport BugReport { get; private set; } = null!;
    public virtual Organization Organization { get; private set; } = null!;
    public virtual BugReportComment? ParentComment { get; private set; }
    public virtual ICollection<BugReportComment> Replies { get; private set; } = new List<BugReportComment>();

    private BugReportComment() { }

    public static BugReportComment Create(
        Guid bugReportId,
        Guid userId,
        Guid organizationId,
        string content,
        bool isFromAdmin = false,
        Guid? parentCommentId = null)
    {
        // Content that is null, empty or only whitespace is rejected. Valid content is stored
        // trimmed.
        if (string.IsNullOrWhiteSpace(content))
            throw new ArgumentException("Comment content is required", nameof(content));

        return new BugReportComment
        {
            BugReportId = bugReportId,
            UserId = userId,
            OrganizationId = organizationId,
            Content = content.Trim(),
            IsFromAdmin = isFromAdmin,
            ParentCommentId = parentCommentId,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Editing applies the same check and trimming as Create, so a comment can never be left blank.
    /// </summary>
    public void UpdateContent(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
            throw new ArgumentException("Comment content is required", nameof(content));
        
        Content = content.Trim();
        UpdatedAt = DateTime.UtcNow;
    }
}
