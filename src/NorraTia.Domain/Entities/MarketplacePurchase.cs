using System;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Represents a completed purchase from the marketplace
    /// </summary>
    public class MarketplacePurchase : BaseEntity
    {
        /// <summary>
        /// The listing that was purchased
        /// </summary>
        public Guid ListingId { get; private set; }
        public MarketplaceListing Listing { get; private set; }

        /// <summary>
        /// The buyer who made the purchase
        /// </summary>
        public Guid BuyerId { get; private set; }
        public ApplicationUser Buyer { get; private set; }

        /// <summary>
        /// Total amount paid in cents
        /// </summary>
        public long TotalAmountCents { get; private set; }

        /// <summary>
        /// Platform fee deducted
        /// </summary>
        public long PlatformFeeCents { get; private set; }

        /// <summary>
        /// Amount paid to seller after fees
        /// </summary>
        public long SellerPayoutCents { get; private set; }

        /// <summary>
        /// Purchase status
        /// </summary>
        public PurchaseStatus Status { get; private set; }

        /// <summary>
        /// Whether buyer opted for local pickup (no shipping)
        /// </summary>
        public bool UseLocalPickup { get; private set; }

        /// <summary>
        /// Tracking number for shipped items
        /// </summary>
        public string? TrackingNumber { get; private set; }

        /// <summary>
        /// Tracking carrier
        /// </summary>
        public string? TrackingCarrier { get; private set; }

        /// <summary>
        /// Shipped date
        /// </summary>
        public DateTime? ShippedAt { get; private set; }

        /// <summary>
        /// Delivered date
        /// </summary>
        public DateTime? DeliveredAt { get; private set; }

        /// <summary>
        /// Stripe Payment Intent ID
        /// </summary>
        public string? StripePaymentIntentId { get; private set; }

        /// <summary>
        /// Stripe transfer ID for payout
        /// </summary>
        public string? StripeTransferId { get; private set; }

        /// <summary>
        /// Completed date
        /// </summary>
        public DateTime? CompletedAt { get; private set; }

        protected MarketplacePurchase() { } // For EF Core

        public static MarketplacePurchase Create(
            MarketplaceListing listing, 
            Guid buyerId, 
            long totalAmountCents,
            long platformFeeCents,
            bool useLocalPickup)
        {
            // No check ties the amounts to the listing price or requires the fee to be below the
            // total.
            return new MarketplacePurchase
            {
                Id = SequentialGuid.NewGuid(),
                ListingId = listing.Id,
                BuyerId = buyerId,
                TotalAmountCents = totalAmountCents,
                PlatformFeeCents = platformFeeCents,
                SellerPayoutCents = totalAmountCents - platformFeeCents,
                Status = PurchaseStatus.Pending,
                UseLocalPickup = useLocalPickup,
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Sets status and CompletedAt with no check on the current status, so a Refunded or Failed
        /// purchase can be moved back to Completed.
        /// </summary>
        public void CompletePayment(string stripePaymentIntentId)
        {
            StripePaymentIntentId = stripePaymentIntentId;
            Status = PurchaseStatus.Completed;
            CompletedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Overwrites any earlier tracking data and ShippedAt on each call; both arguments are
        /// stored as given, including null or empty.
        /// </summary>
        public void RecordShipment(string trackingNumber, string carrier)
        {
            TrackingNumber = trackingNumber;
            TrackingCarrier = carrier;
            ShippedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Does not require a prior shipment; DeliveredAt can be set while ShippedAt is null.
        /// </summary>
        public void MarkDelivered()
        {
            DeliveredAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        public void RecordPayoutTransfer(string stripeTransferId)
        {
            StripeTransferId = stripeTransferId;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Only changes status; the fee, payout and Stripe identifiers are left as they were.
        /// </summary>
        public void Refund()
        {
            Status = PurchaseStatus.Refunded;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Same effect as CompletePayment apart from leaving StripePaymentIntentId unchanged.
        /// </summary>
        public void MarkAsCompleted()
        {
            Status = PurchaseStatus.Completed;
            CompletedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        public void MarkAsFailed()
        {
            Status = PurchaseStatus.Failed;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Unlike RecordShipment, rejects a blank tracking number and keeps the existing carrier
        /// when none is given.
        /// </summary>
        public void UpdateShippingInfo(string trackingNumber, string? trackingCarrier = null)
        {
            if (string.IsNullOrWhiteSpace(trackingNumber))
                throw new ArgumentException("Tracking number cannot be null or empty", nameof(trackingNumber));
            
            TrackingNumber = trackingNumber;
            if (!string.IsNullOrWhiteSpace(trackingCarrier))
                TrackingCarrier = trackingCarrier;
            
            ShippedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
