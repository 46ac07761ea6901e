using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents an upvote (vote) cast by a user on a bug report, correlated with an optional
/// textual description of the business/operational impact.
/// </summary>
public class BugReportVote : BaseEntity, ITenantEntity
{
    public Guid BugReportId { get; private set; }
    public Guid UserId { get; private set; }
    
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Descriptive indication of business, financial, or project impact.
    /// </summary>
    public string? ImpactDescription { get; private set; }

    // Navigation Properties
    public virtual BugReport BugReport { get; private set; } = null!;
    public virtual Organization Organization { get; private set; } = null!;

    /// <summary>
    /// Only Create builds a vote in code, which keeps the impact text trimmed on the way in.
    /// </summary>
    private BugReportVote() { }

    public static BugReportVote Create(
        Guid bugReportId,
        Guid userId,
        Guid organizationId,
        string? impactDescription = null)
    {
        // No uniqueness check on report and user happens here; one vote per user is left to the
        // caller or the store.
        return new BugReportVote
        {
            BugReportId = bugReportId,
            UserId = userId,
            OrganizationId = organizationId,
            ImpactDescription = impactDescription?.Trim(),
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Updates or appends significance details to an existing vote.
    /// </summary>
    public void UpdateImpactDescription(string? description)
    {
        // Null stays null, while whitespace trims to an empty string rather than null.
        ImpactDescription = description?.Trim();
        UpdatedAt = DateTime.UtcNow;
    }
}
