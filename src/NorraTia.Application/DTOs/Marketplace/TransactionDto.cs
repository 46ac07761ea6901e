/*
 * Records one marketplace sale as plain properties: the listing, buyer and seller each by id and
 * by name, the amount with its currency, a status string, and an optional checkout link and
 * completion time.
 */
namespace NorraTia.Application.DTOs.Marketplace;

/// <summary>
/// A marketplace sale between a buyer and a seller and its payment state.
/// </summary>
public class TransactionDto
{
    public Guid Id { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public Guid ListingId { get; set; }
    public string ListingTitle { get; set; } = string.Empty;
    public Guid BuyerId { get; set; }
    public string BuyerName { get; set; } = string.Empty;
    public Guid SellerId { get; set; }
    public string SellerName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? StripeCheckoutUrl { get; set; }
    /// <summary>
    /// Nullable, so a transaction may carry no completion time.
    /// </summary>
    public DateTime? CompletedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
