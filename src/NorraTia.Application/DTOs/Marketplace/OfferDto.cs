/*
 * Carries one offer on a listing together with the seller's reply as flat data with no logic.
 */
namespace NorraTia.Application.DTOs.Marketplace;

/// <summary>
/// An offer made on a marketplace listing and the seller's answer to it.
/// </summary>
public class OfferDto
{
    public Guid Id { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public Guid ListingId { get; set; }
    public string ListingTitle { get; set; } = string.Empty;
    public Guid BuyerId { get; set; }
    public string BuyerName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string? Message { get; set; }
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// RespondedAt, SellerResponse and CounterAmount stay null until set, and nothing here ties
    /// CounterAmount to a particular Status value.
    /// </summary>
    public DateTime? RespondedAt { get; set; }
    public string? SellerResponse { get; set; }
    public decimal? CounterAmount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
