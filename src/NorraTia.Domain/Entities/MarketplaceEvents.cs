using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Domain event raised when a marketplace listing is created
    /// </summary>
    public class MarketplaceListingCreatedEvent : IDomainEvent
    {
        public MarketplaceListing Listing { get; }
        public DateTime OccurredAt { get; }

        /// <summary>
        /// OccurredAt is stamped at construction in UTC, not when the event is dispatched.
        /// </summary>
        public MarketplaceListingCreatedEvent(MarketplaceListing listing)
        {
            Listing = listing;
            OccurredAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Domain event raised when a marketplace listing is published
    /// </summary>
    public class MarketplaceListingPublishedEvent : IDomainEvent
    {
        public MarketplaceListing Listing { get; }
        public DateTime OccurredAt { get; }

        /// <summary>
        /// The event holds a reference to the listing, so handlers see its state at dispatch time
        /// rather than a snapshot.
        /// </summary>
        public MarketplaceListingPublishedEvent(MarketplaceListing listing)
        {
            Listing = listing;
            OccurredAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Domain event raised when a marketplace item is sold
    /// </summary>
    public class MarketplaceItemSoldEvent : IDomainEvent
    {
        public MarketplaceListing Listing { get; }
        public DateTime OccurredAt { get; }

        /// <summary>
        /// Raised with the listing only; the purchase is not carried on the event.
        /// </summary>
        public MarketplaceItemSoldEvent(MarketplaceListing listing)
        {
            Listing = listing;
            OccurredAt = DateTime.UtcNow;
        }
    }
}
