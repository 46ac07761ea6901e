/*
 * Stores a help article with its text, category, tags and counters, plus an optional URL regex and
 * feature key for context matching. Create and Update normalise text the same way, but only Create
 * sets the slug, so it cannot change afterwards. Publish and Unpublish toggle visibility, and the
 * three counter methods record views and votes.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Knowledge base article for help documentation.
/// Supports context-aware help suggestions.
/// </summary>
public class HelpArticle : BaseEntity
{
    public string Slug { get; private set; } = string.Empty;
    public string Title { get; private set; } = string.Empty;
    public string Summary { get; private set; } = string.Empty;
    public string Content { get; private set; } = string.Empty;
    public string Category { get; private set; } = string.Empty;
    /// <summary>
    /// Serialized with System.Text.Json from the string array passed to Create or Update; a null
    /// array becomes "[]".
    /// </summary>
    public string Tags { get; private set; } = "[]"; // JSON array
    public string Icon { get; private set; } = "fas fa-question-circle";
    public bool IsPublished { get; private set; } = true;

    // Context-aware help
    public string? ContextPattern { get; private set; } // URL pattern to match (regex)
    public string? FeatureKey { get; private set; } // Feature key from subscription plans
    public int DisplayOrder { get; private set; }
    public int ViewCount { get; private set; }
    public int HelpfulCount { get; private set; }
    public int NotHelpfulCount { get; private set; }

    private HelpArticle() { } // EF Core constructor

    /// <summary>
    /// Only slug and title are required, and the slug is lowercased and trimmed. A null summary or
    /// content becomes an empty string, and a null category becomes "general". A blank category is
    /// kept as an empty string after trimming. Articles start published.
    /// </summary>
    public static HelpArticle Create(
        string slug,
        string title,
        string summary,
        string content,
        string category,
        string icon = "fas fa-question-circle",
        int displayOrder = 0,
        string? contextPattern = null,
        string? featureKey = null,
        string[]? tags = null)
    {
        if (string.IsNullOrWhiteSpace(slug))
            throw new ArgumentException("Slug is required", nameof(slug));

        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Title is required", nameof(title));

        return new HelpArticle
        {
            Slug = slug.ToLowerInvariant().Trim(),
            Title = title.Trim(),
            Summary = summary?.Trim() ?? string.Empty,
            Content = content?.Trim() ?? string.Empty,
            Category = category?.ToLowerInvariant().Trim() ?? "general",
            Icon = icon,
            DisplayOrder = displayOrder,
            ContextPattern = contextPattern,
            FeatureKey = featureKey,
            Tags = tags != null ? System.Text.Json.JsonSerializer.Serialize(tags) : "[]",
            IsPublished = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Replaces every editable field in one call, so values are not kept by omission: a null tags
    /// array resets Tags to "[]", and a null contextPattern or featureKey clears it. Unlike Create,
    /// it does not check the title for blankness, and it leaves Slug unchanged.
    /// </summary>
    public void Update(
        string title,
        string summary,
        string content,
        string category,
        string icon,
        int displayOrder,
        string? contextPattern,
        string? featureKey,
        string[]? tags)
    {
        Title = title.Trim();
        Summary = summary?.Trim() ?? string.Empty;
        Content = content?.Trim() ?? string.Empty;
        Category = category?.ToLowerInvariant().Trim() ?? "general";
        Icon = icon;
        DisplayOrder = displayOrder;
        ContextPattern = contextPattern;
        FeatureKey = featureKey;
        Tags = tags != null ? System.Text.Json.JsonSerializer.Serialize(tags) : "[]";
        UpdatedAt = DateTime.UtcNow;
    }

    public void Publish()
    {
        IsPublished = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Unpublish()
    {
        IsPublished = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The three counters only ever increment and, unlike the other mutators, leave UpdatedAt
    /// unchanged.
    /// </summary>
    public void IncrementViewCount()
    {
        ViewCount++;
    }

    public void VoteHelpful()
    {
        HelpfulCount++;
    }

    public void VoteNotHelpful()
    {
        NotHelpfulCount++;
    }
}
