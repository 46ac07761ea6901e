/*
 * Holds a rating and text for a product from either a user or an external research source.
 * CreateUserReview sets UserId and stamps ReviewDate with the current UTC time.
 * CreateExternalReview sets SourceId and keeps whatever date and possibly null rating it is given.
 * Both start unverified with zero helpful votes, and the later mutators change one flag or count
 * without touching UpdatedAt.
 */
using NorraTia.Domain.Entities.Research;
using NorraTia.SharedKernel;
using System;

namespace NorraTia.Domain.Entities.Model;

/// <summary>
/// Product review/rating.
/// Can be user-generated or external (from ResearchSource).
/// </summary>
public class ModelReview : BaseEntity
{
    public Guid ProductId { get; private set; }
    public Guid? UserId { get; private set; }
    public Guid? SourceId { get; private set; }
    /// <summary>
    /// Nullable because an external review may carry no score; neither factory checks the range.
    /// </summary>
    public int? Rating { get; private set; }
    public string? Title { get; private set; }
    public string? Content { get; private set; }
    public string? Pros { get; private set; }
    public string? Cons { get; private set; }
    public DateTime? ReviewDate { get; private set; }
    public bool IsVerifiedPurchase { get; private set; }
    public int HelpfulCount { get; private set; }
    /// <summary>
    /// Neither this nor Status is set by any method in this class.
    /// </summary>
    public Guid? OrganizationId { get; private set; }
    public string? Status { get; private set; }

    // Navigation properties
    public ModelProduct? Product { get; private set; }
    public ResearchSource? Source { get; private set; }

    // EF Core
    private ModelReview() { }

    public static ModelReview CreateUserReview(
        Guid productId,
        Guid userId,
        int rating,
        string? content = null,
        string? title = null)
    {
        return new ModelReview
        {
            ProductId = productId,
            UserId = userId,
            Rating = rating,
            Content = content,
            Title = title,
            ReviewDate = DateTime.UtcNow,
            IsVerifiedPurchase = false,
            HelpfulCount = 0
        };
    }

    public static ModelReview CreateExternalReview(
        Guid productId,
        Guid sourceId,
        int? rating,
        string? content = null,
        DateTime? reviewDate = null)
    {
        return new ModelReview
        {
            ProductId = productId,
            SourceId = sourceId,
            Rating = rating,
            Content = content,
            ReviewDate = reviewDate,
            IsVerifiedPurchase = false,
            HelpfulCount = 0
        };
    }

    public void SetProsAndCons(string pros, string cons)
    {
        Pros = pros;
        Cons = cons;
    }

    public void MarkVerifiedPurchase()
    {
        IsVerifiedPurchase = true;
    }

    /// <summary>
    /// Each call adds one vote, taking a count of 4 to 5.
    /// </summary>
    public void IncrementHelpful()
    {
        HelpfulCount++;
    }
}
