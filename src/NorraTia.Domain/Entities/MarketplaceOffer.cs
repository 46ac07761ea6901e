/*
 * Models a buyer's price offer on a listing as a small state machine that starts Pending with an
 * expiry time. Accept, Reject, Counter, Withdraw and MarkAsExpired each require Pending and move
 * the offer to a state that no method here leaves, so only one of them can succeed per offer.
 * Create, Accept, Reject and Counter queue a domain event on the entity through AddDomainEvent,
 * while Withdraw and MarkAsExpired queue none. The event classes at the end carry a reference to
 * the offer and the time they were built.
 */
using System;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Represents a buyer offer on a marketplace listing
    /// </summary>
    public class MarketplaceOffer : BaseEntity, ITenantEntity
    {
        /// <summary>
        /// Foreign key to Organization
        /// </summary>
        public System.Guid OrganizationId { get; set; }
        public virtual Organization Organization { get; private set; }

        /// <summary>
        /// The listing this offer is made on
        /// </summary>
        public Guid ListingId { get; private set; }
        public virtual MarketplaceListing Listing { get; private set; }

        /// <summary>
        /// The user making the offer
        /// </summary>
        public Guid OfferorId { get; private set; }
        public virtual ApplicationUser Offeror { get; private set; }

        /// <summary>
        /// Optional buyer reference for the offer.
        /// </summary>
        public Guid? BuyerId { get; private set; }
        public virtual ApplicationUser Buyer { get; private set; }
        
        /// <summary>
        /// Offer amount in cents
        /// </summary>
        public int OfferAmountCents { get; private set; }
        
        /// <summary>
        /// Offer status
        /// </summary>
        public OfferStatus Status { get; private set; }
        
        /// <summary>
        /// Optional message with the offer
        /// </summary>
        public string? Message { get; private set; }
        
        /// <summary>
        /// Seller's response (accept/reject/counter)
        /// </summary>
        public string? SellerResponse { get; private set; }
        
        /// <summary>
        /// When the offer expires
        /// </summary>
        public DateTime ExpiresAt { get; private set; }
        
        /// <summary>
        /// When the offer was accepted
        /// </summary>
        public DateTime? AcceptedAt { get; private set; }
        
        /// <summary>
        /// When the offer was rejected
        /// </summary>
        public DateTime? RejectedAt { get; private set; }
        
        /// <summary>
        /// Counter offer amount (if seller counters)
        /// </summary>
        public int? CounterOfferCents { get; private set; }
        
        /// <summary>
        /// Private, so new offers go through Create and start Pending.
        /// </summary>
        private MarketplaceOffer() { } // EF
        
        /// <summary>
        /// Creates a new marketplace offer
        /// </summary>
        public static MarketplaceOffer Create(
            System.Guid organizationId,
            Guid listingId,
            Guid offerorId,
            int offerAmountCents,
            string? message = null,
            int expirationHours = 48)
        {
            // Only the amount is validated here; expirationHours and the IDs are taken as given.
            if (offerAmountCents <= 0)
                throw new ArgumentException("Offer amount must be positive", nameof(offerAmountCents));
            
            // ExpiresAt is the creation time plus expirationHours. With the default of 48, an
            // offer made at 10:00 UTC expires at 10:00 UTC two days later.
            var offer = new MarketplaceOffer
            {
                OrganizationId = organizationId,
                ListingId = listingId,
                OfferorId = offerorId,
                OfferAmountCents = offerAmountCents,
                Message = message,
                Status = OfferStatus.Pending,
                ExpiresAt = DateTime.UtcNow.AddHours(expirationHours),
                CreatedAt = DateTime.UtcNow
            };
            
            // The event holds the offer itself rather than a snapshot, so handlers see its state
            // as of when they run.
            offer.AddDomainEvent(new OfferMadeEvent(offer));
            
            return offer;
        }
        
        /// <summary>
        /// Accepts the offer
        /// </summary>
        public void Accept(string? response = null)
        {
            // Status is checked before expiry, so a non-pending offer reports the status error
            // even when it is also past ExpiresAt.
            if (Status != OfferStatus.Pending)
                throw new InvalidOperationException("Only pending offers can be accepted");
            
            // Only Accept enforces the deadline. Reject, Counter and Withdraw still succeed on a
            // Pending offer after ExpiresAt.
            if (DateTime.UtcNow > ExpiresAt)
                throw new InvalidOperationException("Cannot accept an expired offer");
            
            Status = OfferStatus.Accepted;
            AcceptedAt = DateTime.UtcNow;
            SellerResponse = response;
            UpdatedAt = DateTime.UtcNow;
            
            AddDomainEvent(new OfferAcceptedEvent(this));
        }
        
        /// <summary>
        /// Rejects the offer
        /// </summary>
        public void Reject(string? response = null)
        {
            if (Status != OfferStatus.Pending)
                throw new InvalidOperationException("Only pending offers can be rejected");
            
            Status = OfferStatus.Rejected;
            RejectedAt = DateTime.UtcNow;
            SellerResponse = response;
            UpdatedAt = DateTime.UtcNow;
            
            AddDomainEvent(new OfferRejectedEvent(this));
        }
        
        /// <summary>
        /// Counters the offer with a new amount
        /// </summary>
        public void Counter(int counterOfferCents, string? response = null)
        {
            if (Status != OfferStatus.Pending)
                throw new InvalidOperationException("Only pending offers can be countered");
            
            // The counter amount is not compared with OfferAmountCents, so it may be lower than,
            // equal to or higher than the original offer.
            if (counterOfferCents <= 0)
                throw new ArgumentException("Counter offer must be positive", nameof(counterOfferCents));
            
            // No method here accepts or rejects a counter, and every transition requires Pending,
            // so a countered offer stays Countered in this class.
            Status = OfferStatus.Countered;
            CounterOfferCents = counterOfferCents;
            SellerResponse = response;
            UpdatedAt = DateTime.UtcNow;
            
            // The amount is passed separately, so the event carries it directly alongside the
            // offer reference.
            AddDomainEvent(new OfferCounteredEvent(this, counterOfferCents));
        }
        
        /// <summary>
        /// Withdraws the offer
        /// </summary>
        public void Withdraw()
        {
            if (Status != OfferStatus.Pending)
                throw new InvalidOperationException("Only pending offers can be withdrawn");
            
            // Withdraw and MarkAsExpired change state without queuing an event.
            Status = OfferStatus.Withdrawn;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Marks as expired
        /// </summary>
        public void MarkAsExpired()
        {
            // Does not compare against ExpiresAt, so a Pending offer can be marked expired before
            // its deadline.
            if (Status != OfferStatus.Pending)
                throw new InvalidOperationException("Only pending offers can expire");
            
            Status = OfferStatus.Expired;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// True only while the offer is still Pending and past its deadline. Once MarkAsExpired
        /// runs, Status becomes Expired and this turns false.
        /// </summary>
        public bool IsExpired => DateTime.UtcNow > ExpiresAt && Status == OfferStatus.Pending;
    }
    
    // Domain Events
    public class OfferMadeEvent : SharedKernel.IDomainEvent
    {
        public MarketplaceOffer Offer { get; }
        public DateTime OccurredAt { get; }
        
        /// <summary>
        /// OccurredAt records when the event object was constructed, which is during the transition
        /// method that queued it.
        /// </summary>
        public OfferMadeEvent(MarketplaceOffer offer)
        {
            Offer = offer;
            OccurredAt = DateTime.UtcNow;
        }
    }
    
    public class OfferAcceptedEvent : SharedKernel.IDomainEvent
    {
        public MarketplaceOffer Offer { get; }
        public DateTime OccurredAt { get; }
        
        public OfferAcceptedEvent(MarketplaceOffer offer)
        {
            Offer = offer;
            OccurredAt = DateTime.UtcNow;
        }
    }
    
    public class OfferRejectedEvent : SharedKernel.IDomainEvent
    {
        public MarketplaceOffer Offer { get; }
        public DateTime OccurredAt { get; }
        
        public OfferRejectedEvent(MarketplaceOffer offer)
        {
            Offer = offer;
            OccurredAt = DateTime.UtcNow;
        }
    }
    
    public class OfferCounteredEvent : SharedKernel.IDomainEvent
    {
        public MarketplaceOffer Offer { get; }
        /// <summary>
        /// Holds the amount passed to Counter, the same value stored in the offer's
        /// CounterOfferCents.
        /// </summary>
        public int CounterAmountCents { get; }
        public DateTime OccurredAt { get; }
        
        public OfferCounteredEvent(MarketplaceOffer offer, int counterAmountCents)
        {
            Offer = offer;
            CounterAmountCents = counterAmountCents;
            OccurredAt = DateTime.UtcNow;
        }
    }
}
