/*
 * Carries one marketplace listing as plain properties: the seller, the price with its currency as
 * text, the status, item details, tags, photo references by id and a stored offer count.
 */
namespace NorraTia.Application.DTOs.Marketplace;

/// <summary>
/// A marketplace listing with its seller and how many offers it has.
/// </summary>
public class ListingDto
{
    public Guid Id { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public Guid OrganizationId { get; set; }
    public string SellerName { get; set; } = string.Empty;
    /// <summary>
    /// Null when the listing is not linked to an item.
    /// </summary>
    public Guid? ItemId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public string Currency { get; set; } = string.Empty;
    public bool IsNegotiable { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime? ExpiresAt { get; set; }
    public string? Condition { get; set; }
    public string? Manufacturer { get; set; }
    public string? Scale { get; set; }
    public List<string> Tags { get; set; } = new();
    /// <summary>
    /// Photos are referenced only by Guid here. Both lists start empty, so a listing without tags
    /// or photos has empty lists rather than null.
    /// </summary>
    public List<Guid> PhotoIds { get; set; } = new();
    public int OfferCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
