using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;
using System.Text.RegularExpressions;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Individual blog or news post published for the Marketing site or top-level Admin portal.
/// </summary>
public class PlatformBlogPost : BaseEntity
{
    /// <summary>
    /// Gets or sets the headline of the blog post.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the URL-compliant slug string targeting this blog post.
    /// </summary>
    public string Slug { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the raw HTML content body of the blog post.
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a brief textual summary or excerpt for this blog post.
    /// </summary>
    public string? Excerpt { get; set; }

    /// <summary>
    /// Gets or sets the main header image URL representation.
    /// </summary>
    public string? FeaturedImageUrl { get; set; }

    /// <summary>
    /// Gets or sets the identity ID of the author.
    /// </summary>
    public Guid AuthorId { get; set; }
    
    /// <summary>
    /// Gets or sets the cached author's name for quick display and denormalization.
    /// </summary>
    public string AuthorName { get; set; } = string.Empty;

    /// <summary>
    /// Global navigation reference to the blog author.
    /// </summary>
    public virtual ApplicationUser? Author { get; set; }

    /// <summary>
    /// Gets or sets the post category type.
    /// </summary>
    public PlatformBlogCategory Category { get; set; }

    /// <summary>
    /// Gets or sets the tags assigned to this post.
    /// </summary>
    public string? Tags { get; set; }

    /// <summary>
    /// Gets or sets whether the blog post has been published to the live marketing blog.
    /// </summary>
    public bool IsPublished { get; set; } = false;

    /// <summary>
    /// Gets or sets whether the blog post is featured on the marketing site.
    /// </summary>
    public bool IsFeatured { get; set; } = false;

    /// <summary>
    /// Gets or sets the date when the post was published.
    /// </summary>
    public DateTime? PublishedAt { get; set; }

    /// <summary>
    /// Gets or sets the scheduled date and time to publish the post automatically.
    /// </summary>
    public DateTime? ScheduledPublishAt { get; set; }

    /// <summary>
    /// Gets or sets the number of times the blog post has been viewed.
    /// </summary>
    public int ViewCount { get; set; } = 0;

    /// <summary>
    /// Gets or sets the estimated reading time in minutes.
    /// </summary>
    public int ReadTimeMinutes { get; set; } = 0;

    /// <summary>
    /// Gets or sets the SEO meta description string.
    /// </summary>
    public string? MetaDescription { get; set; }

    /// <summary>
    /// Gets or sets the SEO meta keywords string.
    /// </summary>
    public string? MetaKeywords { get; set; }

    /// <summary>
    /// Gets or sets the URL of the Open Graph image for this blog post.
    /// </summary>
    public string? OgImageUrl { get; set; }

    /// <summary>
    /// Factory method to create a new platform blog post.
    /// </summary>
    public static PlatformBlogPost Create(
        Guid authorId,
        string authorName,
        string title,
        string slug,
        string content,
        PlatformBlogCategory category = PlatformBlogCategory.News)
    {
        return new PlatformBlogPost
        {
            Id = SequentialGuid.NewGuid(),
            AuthorId = authorId,
            AuthorName = authorName,
            Title = title,
            Slug = slug.ToLowerInvariant().Replace(" ", "-"),
            Content = content,
            Category = category,
            IsPublished = false,
            IsFeatured = false,
            ReadTimeMinutes = CalculateReadTime(content),
            CreatedAt = DateTime.UtcNow,
            DeletedAt = null,
            DeletedBy = null,
            UpdatedAt = null,
            UpdatedBy = null
        };
    }

    /// <summary>
    /// Publishes the blog post to the marketing site.
    /// </summary>
    public void Publish()
    {
        IsPublished = true;
        // The first publish date is kept across unpublish and republish cycles, so later publishes
        // do not move it.
        PublishedAt ??= DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Unpublishes the blog post from the marketing site.
    /// </summary>
    public void Unpublish()
    {
        IsPublished = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Marks the blog post as featured.
    /// </summary>
    public void SetFeatured(bool featured)
    {
        IsFeatured = featured;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Records a page view.
    /// </summary>
    public void RecordView()
    {
        // UpdatedAt is not touched, so views do not count as edits.
        ViewCount++;
    }

    /// <summary>
    /// Updates the blog post content and recalculates read time.
    /// </summary>
    public void UpdateContent(string content)
    {
        Content = content;
        ReadTimeMinutes = CalculateReadTime(content);
        UpdatedAt = DateTime.UtcNow;
    }

    private static int CalculateReadTime(string content)
    {
        // Empty or whitespace content still reports one minute.
        if (string.IsNullOrWhiteSpace(content))
            return 1;

        // Tags are replaced by spaces, not removed, so "a<br>b" counts as two words. HTML entities
        // and script text are counted as words.
        var wordCount = Regex.Replace(content, "<[^>]*>", " ")
            .Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Length;

        // The count is at 200 words per minute, rounded up. For example, 201 words gives 2 minutes
        // and 0 to 200 words gives 1 minute.
        return Math.Max(1, (int)Math.Ceiling(wordCount / 200.0));
    }
}
