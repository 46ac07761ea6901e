using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// A saved listening query for monitoring brand mentions
/// </summary>
public class DppListeningQuery : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Tenant key; settable from outside, unlike the other properties.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    /// <summary>
    /// Query name/label
    /// </summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// Search keywords and phrases (JSON array)
    /// </summary>
    public string Keywords { get; private set; } = string.Empty;

    /// <summary>
    /// Exclude keywords (JSON array)
    /// </summary>
    public string? ExcludeKeywords { get; private set; }

    /// <summary>
    /// Query type
    /// </summary>
    public DppListeningQueryType QueryType { get; private set; }

    /// <summary>
    /// Platforms to monitor (bitwise flags as int)
    /// </summary>
    public int Platforms { get; private set; }

    /// <summary>
    /// Languages to filter (ISO codes, JSON array)
    /// </summary>
    public string? Languages { get; private set; }

    /// <summary>
    /// Geographic locations to filter (JSON array)
    /// </summary>
    public string? Locations { get; private set; }

    /// <summary>
    /// Whether query is active
    /// </summary>
    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// Last time the query was executed
    /// </summary>
    public DateTime? LastRunAt { get; private set; }

    /// <summary>
    /// Total mentions found
    /// </summary>
    public int MentionCount { get; private set; }

    // Navigation
    public virtual ICollection<DppListeningMention> Mentions { get; private set; } = new List<DppListeningMention>();

    public DppListeningQuery() { }

    /// <summary>
    /// Name and keywords must be non-blank; the name is trimmed but keywords are stored as given,
    /// with no JSON check.
    /// </summary>
    public static DppListeningQuery Create(
        Guid organizationId,
        string name,
        DppListeningQueryType queryType,
        string keywords,
        int platforms)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Query name is required", nameof(name));

        if (string.IsNullOrWhiteSpace(keywords))
            throw new ArgumentException("Keywords are required", nameof(keywords));

        // New queries start active (property default) with no LastRunAt and a zero mention count.
        return new DppListeningQuery
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            QueryType = queryType,
            Keywords = keywords,
            Platforms = platforms,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Partial update: blank name or keywords keep the current value, while an empty string for
    /// excludeKeywords is stored and clears it.
    /// </summary>
    public void Update(
        string? name = null,
        string? keywords = null,
        string? excludeKeywords = null,
        int? platforms = null)
    {
        if (!string.IsNullOrWhiteSpace(name))
            Name = name.Trim();

        if (!string.IsNullOrWhiteSpace(keywords))
            Keywords = keywords;

        if (excludeKeywords != null)
            ExcludeKeywords = excludeKeywords;

        if (platforms.HasValue)
            Platforms = platforms.Value;

        UpdatedAt = DateTime.UtcNow;
    }

    public void SetFilters(string? languages, string? locations)
    {
        Languages = languages;
        Locations = locations;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Adds to the running total, so the caller must pass only newly found mentions or the count is
    /// inflated.
    /// </summary>
    public void RecordRun(int newMentions)
    {
        LastRunAt = DateTime.UtcNow;
        MentionCount += newMentions;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }
}
