/*
 * A blog post attached to a public railroad page. It is created as an unpublished draft, later
 * published, and it counts views and holds its comments.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Blog posts for public railroad pages
/// </summary>
public class PublicPageBlogPost : BaseEntity
{
    public Guid PublicRailroadPageId { get; set; }
    public virtual PublicRailroadPage PublicRailroadPage { get; set; } = null!;

    public string Title { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? Summary { get; set; }
    public string? FeaturedImageUrl { get; set; }

    // Author
    public Guid AuthorId { get; set; }
    public virtual ApplicationUser Author { get; set; } = null!;

    // Categorization
    public BlogPostCategory Category { get; set; }
    public string? Tags { get; set; } // JSON array of tags

    // Publishing
    public bool IsPublished { get; set; }
    public DateTime? PublishedAt { get; set; }

    // Engagement
    public int ViewCount { get; set; }
    public virtual ICollection<PublicPageComment> Comments { get; set; } = new List<PublicPageComment>();

    // SEO
    public string? MetaDescription { get; set; }

    /// <summary>
    /// The slug is lower-cased with the invariant culture but otherwise stored as given; its
    /// uniqueness is not checked here.
    /// </summary>
    public static PublicPageBlogPost Create(
        Guid publicRailroadPageId, 
        Guid authorId, 
        string title, 
        string slug, 
        string content,
        BlogPostCategory category = BlogPostCategory.General)
    {
        return new PublicPageBlogPost
        {
            PublicRailroadPageId = publicRailroadPageId,
            AuthorId = authorId,
            Title = title,
            Slug = slug.ToLowerInvariant(),
            Content = content,
            Category = category,
            IsPublished = false,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Publish()
    {
        IsPublished = true;
        // The ?? keeps the first publication time, so running Publish again does not move
        // PublishedAt and only refreshes UpdatedAt.
        PublishedAt = PublishedAt ?? DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordView()
    {
        // Unlike Publish, this leaves UpdatedAt unchanged, so views are not recorded as edits.
        ViewCount++;
    }
}
