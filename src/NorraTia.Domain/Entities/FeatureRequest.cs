using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// A feature a user asks for; users vote on it and comment, and the team answers and ships it.
/// The vote totals are kept on the row, recomputed from the votes after each vote.
/// </summary>
public class FeatureRequest : BaseEntity
{
    public Guid RequestedByUserId { get; private set; }
    public Guid? OrganizationId { get; private set; }
    public bool IsPublic { get; private set; }
    public bool IsAnonymous { get; private set; }

    public string Title { get; private set; } = string.Empty;
    public string Description { get; private set; } = string.Empty;
    public string Category { get; private set; } = "other";
    public string? UseCase { get; private set; }

    public int TotalVotes { get; private set; }
    public decimal WeightedScore { get; private set; }
    public int UniqueVoters { get; private set; }

    public string Status { get; private set; } = "Submitted";
    public string? PlannedRelease { get; private set; }
    public DateTime? ShippedAt { get; private set; }
    public string? ShippedInVersion { get; private set; }
    public string? OfficialResponse { get; private set; }
    public DateTime? RespondedAt { get; private set; }

    public virtual ICollection<FeatureComment> Comments { get; private set; } = new List<FeatureComment>();

    private FeatureRequest() { } // EF Core

    public static FeatureRequest Create(
        Guid userId,
        string title,
        string description,
        string category,
        string? useCase,
        Guid? organizationId,
        bool isPublic,
        bool isAnonymous)
    {
        // Title and description are trimmed and must not be blank. A blank category becomes
        // "other"; any other category is stored as given.
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Title is required", nameof(title));
        if (string.IsNullOrWhiteSpace(description))
            throw new ArgumentException("Description is required", nameof(description));

        return new FeatureRequest
        {
            RequestedByUserId = userId,
            Title = title.Trim(),
            Description = description.Trim(),
            Category = string.IsNullOrWhiteSpace(category) ? "other" : category,
            UseCase = useCase,
            OrganizationId = organizationId,
            IsPublic = isPublic,
            IsAnonymous = isAnonymous,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Values are stored as given. The caller recomputes them from the votes; nothing here checks
    /// them.
    /// </summary>
    public void UpdateVotingAggregates(int totalVotes, decimal weightedScore, int uniqueVoters)
    {
        TotalVotes = totalVotes;
        WeightedScore = weightedScore;
        UniqueVoters = uniqueVoters;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets the status (stored lowercase); a reason, such as why a request was declined, becomes
    /// the official response.
    /// </summary>
    public void SetStatus(string status, string? reason)
    {
        // A new request holds "Submitted" until the first call, and statuses set here are
        // lowercase, so comparisons with Status must ignore case.
        var validStatuses = new[] { "new", "submitted", "under_review", "planned", "in_progress", "shipped", "declined" };
        // The check ignores case, so "Planned" is accepted and stored as "planned".
        if (string.IsNullOrWhiteSpace(status) || !validStatuses.Contains(status.ToLower()))
            throw new ArgumentException($"Invalid status: {status}", nameof(status));

        Status = status.ToLower();
        // A blank reason keeps any earlier response and response time.
        if (!string.IsNullOrWhiteSpace(reason))
        {
            OfficialResponse = reason;
            RespondedAt = DateTime.UtcNow;
        }
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// PlannedRelease stays set when the status later changes.
    /// </summary>
    public void PlanForRelease(string plannedRelease)
    {
        SetStatus("planned", null);
        PlannedRelease = plannedRelease;
    }

    /// <summary>
    /// ShippedAt is reset on every call, so shipping again moves it.
    /// </summary>
    public void MarkAsShipped(string version)
    {
        SetStatus("shipped", null);
        ShippedInVersion = version;
        ShippedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Replaces any earlier response, including a reason given to SetStatus.
    /// </summary>
    public void AddOfficialResponse(Guid respondedByUserId, string response)
    {
        OfficialResponse = response;
        RespondedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
