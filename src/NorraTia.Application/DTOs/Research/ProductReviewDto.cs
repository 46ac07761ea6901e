/*
 * Carries one product review for research views: optional reviewer identity, rating and text
 * fields, a verified-purchase flag, a helpful count and a source name. It holds no logic or
 * validation.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.DTOs.Research;

public class ProductReviewDto
{
    public Guid Id { get; set; }
    public Guid ProductId { get; set; }
    public Guid? UserId { get; set; }
    public string? UserDisplayName { get; set; }

    /// <summary>
    /// Nullable, so a review can have no rating at all; no range is enforced here.
    /// </summary>
    public int? Rating { get; set; }
    public string? Title { get; set; }
    public string? Content { get; set; }
    public string? Pros { get; set; }
    public string? Cons { get; set; }

    public DateTime? ReviewDate { get; set; }

    /// <summary>
    /// Indicates whether the reviewer has a verified purchase of the product.
    /// </summary>
    public bool IsVerifiedPurchase { get; set; }

    public int HelpfulCount { get; set; }

    public string? SourceName { get; set; }
}
