/*
 * Holds a generated set of suggested wishlist additions along with the collection size and
 * generation time. Each suggestion carries product fields, a reason, a confidence score, optional
 * links and a verified flag.
 */
namespace NorraTia.Application.DTOs.Wishlist;

public class GenerateWishlistRecommendationsResultDto
{
    public int TotalCollectionItems { get; set; }
    public DateTime GeneratedAt { get; set; }
    public List<WishlistRecommendationDto> Recommendations { get; set; } = new();
}

public class WishlistRecommendationDto
{
    public string Name { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Scale { get; set; } = string.Empty;
    public string? ModelNumber { get; set; }
    public decimal? EstimatedPrice { get; set; }
    public string Reason { get; set; } = string.Empty;
    public int ConfidenceScore { get; set; }
    public string? ProductUrl { get; set; }
    public string? ImageUrl { get; set; }
    public bool IsVerified { get; set; }
    /// <summary>
    /// Unlike the Guid identifiers in the other DTOs, this product ID is a nullable int.
    /// </summary>
    public int? ProductId { get; set; }
}
