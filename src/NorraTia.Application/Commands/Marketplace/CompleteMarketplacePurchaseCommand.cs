using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using Microsoft.Extensions.Logging;
namespace NorraTia.Application.Commands.Marketplace;

/// <summary>
/// Command to confirm payment for a marketplace purchase or won auction.
/// </summary>
public class CompleteMarketplacePurchaseCommand : ICommand<bool>
{
    public Guid ListingId { get; set; }
    public Guid BuyerId { get; set; }
    public string PaymentIntentId { get; set; } = string.Empty;
    
    /// <summary>
    /// PurchaseId identifies the pending purchase record, which for buy-now is the purchaseId put
    /// in the checkout link.
    /// </summary>
    public Guid PurchaseId { get; set; }
    
    /// <summary>
    /// Action is nullable, so a command can be sent without choosing a post-sale action.
    /// </summary>
    public PostSaleAction? Action { get; set; }
}
