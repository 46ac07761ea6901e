using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;
using System.Linq;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents an offer made for a marketplace listing by a buyer.
/// </summary>
public class Offer : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Gets the ID of the listing this offer is for.
/// </summary>
    public Guid ListingId { get; private set; }
    
    /// <summary>
    /// Gets the ID of the buyer organization that made the offer.
/// </summary>
    public Guid BuyerId { get; private set; }
    
    /// <summary>
    /// Gets the offer amount.
/// </summary>
    public decimal Amount { get; private set; }
    
    /// <summary>
    /// Gets the optional message from the buyer.
/// </summary>
    public string? Message { get; private set; }
    
    /// <summary>
    /// Gets the status of the offer.
/// </summary>
    public OfferStatus Status { get; private set; }
    
    /// <summary>
    /// Gets the timestamp when the offer was responded to.
/// </summary>
    public DateTime? RespondedAt { get; private set; }
    
    /// <summary>
    /// Gets the optional response message from the seller.
/// </summary>
    public string? SellerResponse { get; private set; }
    
    /// <summary>
    /// Gets the counter-offer amount if applicable.
/// </summary>
    public decimal? CounterAmount { get; private set; }
    
    /// <summary>
    /// Gets the listing this offer is for.
/// </summary>
    public virtual Listing? Listing { get; private set; }
    
    /// <summary>
    /// Gets the buyer organization.
/// </summary>
    public virtual Organization? Buyer { get; private set; }
    
    // Tenant isolation
    public Guid OrganizationId { get; set; }

    public Offer() { } // Needed for EF Core
    
    /// <summary>
    /// Creates a new offer instance.
/// </summary>
    /// <param name="listingId">The listing ID.</param>
    /// <param name="buyerId">The buyer organization ID.</param>
    /// <param name="amount">The offer amount.</param>
    /// <param name="message">The optional message.</param>
    /// <returns>A new offer instance.</returns>
    public static Offer Create(
        Guid listingId,
        Guid buyerId,
        decimal amount,
        string? message = null)
    {
        if (listingId == Guid.Empty)
            throw new ArgumentException("Listing ID is required", nameof(listingId));
            
        if (buyerId == Guid.Empty)
            throw new ArgumentException("Buyer ID is required", nameof(buyerId));
            
        if (amount <= 0)
            throw new ArgumentException("Offer amount must be positive", nameof(amount));
        
        // The tenant is the buyer, so the seller's organization does not own the offer row.
        var offer = new Offer
        {
            ListingId = listingId,
            BuyerId = buyerId,
            OrganizationId = buyerId, // Multi-tenant: offer belongs to the buyer's organization
            Amount = amount,
            Message = message?.Trim(),
            Status = OfferStatus.Pending,
            CreatedAt = DateTime.UtcNow
        };
        
        // Add domain event
        offer.AddDomainEvent(new OfferCreatedEvent(offer));
        
        return offer;
    }
    
    /// <summary>
    /// Accepts the offer.
/// </summary>
    /// <param name="sellerResponse">The optional response message.</param>
    public void Accept(string? sellerResponse = null)
    {
        // Both Pending and Countered offers can be accepted, so a countered offer may be accepted
        // after the seller has named a counter amount.
        if (Status != OfferStatus.Pending && Status != OfferStatus.Countered)
            throw new InvalidOperationException($"Cannot accept offer in {Status} status");
        
        Status = OfferStatus.Accepted;
        RespondedAt = DateTime.UtcNow;
        SellerResponse = sellerResponse?.Trim();
        UpdatedAt = DateTime.UtcNow;
        
        // Add domain event
        AddDomainEvent(new SimpleOfferAcceptedEvent(this));
    }
    
    /// <summary>
    /// Declines the offer.
/// </summary>
    /// <param name="sellerResponse">The optional response message.</param>
    public void Decline(string? sellerResponse = null)
    {
        if (Status != OfferStatus.Pending && Status != OfferStatus.Countered)
            throw new InvalidOperationException($"Cannot decline offer in {Status} status");
        
        Status = OfferStatus.Rejected;
        RespondedAt = DateTime.UtcNow;
        SellerResponse = sellerResponse?.Trim();
        UpdatedAt = DateTime.UtcNow;
        
        // Add domain event
        AddDomainEvent(new OfferDeclinedEvent(this));
    }
    
    /// <summary>
    /// Counters the offer with a new amount.
/// </summary>
    /// <param name="counterAmount">The counter amount.</param>
    /// <param name="sellerResponse">The optional response message.</param>
    public void Counter(decimal counterAmount, string? sellerResponse = null)
    {
        // A counter is allowed only once, from Pending; a Countered offer cannot be countered
        // again.
        if (Status != OfferStatus.Pending)
            throw new InvalidOperationException($"Cannot counter offer in {Status} status");
            
        if (counterAmount <= 0)
            throw new ArgumentException("Counter amount must be positive", nameof(counterAmount));
        
        Status = OfferStatus.Countered;
        CounterAmount = counterAmount;
        RespondedAt = DateTime.UtcNow;
        SellerResponse = sellerResponse?.Trim();
        UpdatedAt = DateTime.UtcNow;
        
        // Add domain event
        AddDomainEvent(new SimpleOfferCounteredEvent(this, counterAmount));
    }
    
    /// <summary>
    /// Withdraws the offer.
/// </summary>
    public void Withdraw()
    {
        // Withdrawal is refused only when Accepted, so Rejected or already Withdrawn offers can be
        // withdrawn again and raise another event.
        if (Status == OfferStatus.Accepted)
            throw new InvalidOperationException("Cannot withdraw accepted offer");
        
        Status = OfferStatus.Withdrawn;
        UpdatedAt = DateTime.UtcNow;
        
        // Add domain event
        AddDomainEvent(new OfferWithdrawnEvent(this));
    }
    
    /// <summary>
    /// Updates the offer amount.
/// </summary>
    /// <param name="newAmount">The new amount.</param>
    /// <param name="updatedMessage">The optional updated message.</param>
    public void UpdateAmount(decimal newAmount, string? updatedMessage = null)
    {
        // The buyer can change the amount only before the seller responds; a null message keeps
        // the old one, while an empty string clears it.
        if (Status != OfferStatus.Pending)
            throw new InvalidOperationException($"Cannot update offer in {Status} status");
            
        if (newAmount <= 0)
            throw new ArgumentException("Offer amount must be positive", nameof(newAmount));
        
        Amount = newAmount;
        // Trimming happens after the null check, so whitespace-only input becomes an empty
        // message.
        if (updatedMessage != null)
            Message = updatedMessage.Trim();
        UpdatedAt = DateTime.UtcNow;
    }
}

#region Domain Events
/// <summary>
/// Event that is triggered when an offer is created
/// </summary>
public class OfferCreatedEvent : IDomainEvent
{
    /// <summary>
    /// Gets the offer that was created
/// </summary>
    public Offer Offer { get; }
    
    /// <summary>
    /// Gets the timestamp when the domain event occurred.
    /// </summary>
public DateTime OccurredAt { get; }
    
    /// <summary>
    /// Initializes a new instance of the OfferCreatedEvent class
/// </summary>
    /// <param name="offer">The offer that was created</param>
    public OfferCreatedEvent(Offer offer)
    {
        Offer = offer;
        OccurredAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Event that is triggered when an offer is accepted
/// </summary>
public class SimpleOfferAcceptedEvent : IDomainEvent
{
    /// <summary>
    /// Gets the offer that was accepted
/// </summary>
    public Offer Offer { get; }
    
    /// <summary>
    /// Gets the timestamp when the event occurred
    /// </summary>
public DateTime OccurredAt { get; }
    
    /// <summary>
    /// Initializes a new instance of the SimpleOfferAcceptedEvent class
/// </summary>
    /// <param name="offer">The offer that was accepted</param>
    public SimpleOfferAcceptedEvent(Offer offer)
    {
        Offer = offer;
        OccurredAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Event that is triggered when an offer is declined
/// </summary>
public class OfferDeclinedEvent : IDomainEvent
{
    /// <summary>
    /// Gets the offer that was declined
/// </summary>
    public Offer Offer { get; }
    
    /// <summary>
    /// Gets the timestamp when the event occurred
    /// </summary>
public DateTime OccurredAt { get; }
    
    /// <summary>
    /// Initializes a new instance of the OfferDeclinedEvent class
/// </summary>
    /// <param name="offer">The offer that was declined</param>
    public OfferDeclinedEvent(Offer offer)
    {
        Offer = offer;
        OccurredAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Event that is triggered when an offer is countered
/// </summary>
public class SimpleOfferCounteredEvent : IDomainEvent
{
    /// <summary>
    /// Gets the offer that was countered
/// </summary>
    public Offer Offer { get; }
    
    /// <summary>
    /// Gets the counter amount
/// </summary>
    public decimal CounterAmount { get; }
    
    /// <summary>
    /// Gets the timestamp when the event occurred
    /// </summary>
public DateTime OccurredAt { get; }
    
    /// <summary>
    /// Initializes a new instance of the SimpleOfferCounteredEvent class
/// </summary>
    /// <param name="offer">The offer that was countered</param>
    /// <param name="counterAmount">The counter amount</param>
    public SimpleOfferCounteredEvent(Offer offer, decimal counterAmount)
    {
        Offer = offer;
        CounterAmount = counterAmount;
        OccurredAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Event that is triggered when an offer is withdrawn
/// </summary>
public class OfferWithdrawnEvent : IDomainEvent
{
    /// <summary>
    /// Gets the offer that was withdrawn
/// </summary>
    public Offer Offer { get; }
    
    /// <summary>
    /// Gets the timestamp when the event occurred
    /// </summary>
public DateTime OccurredAt { get; }
    
    /// <summary>
    /// Initializes a new instance of the OfferWithdrawnEvent class
/// </summary>
    /// <param name="offer">The offer that was withdrawn</param>
    public OfferWithdrawnEvent(Offer offer)
    {
        Offer = offer;
        OccurredAt = DateTime.UtcNow;
    }
}
#endregion
