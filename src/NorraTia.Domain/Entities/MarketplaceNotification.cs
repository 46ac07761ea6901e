/*
 * Builds per-user notifications for offer, sale, payment and shipping events and tracks whether
 * each one has been read. Each static factory fixes the recipient, a Type code, a title, and a
 * message that embeds the listing title. It also sets whichever related offer, purchase and
 * listing IDs apply, and the IDs a factory does not take stay null. Every instance starts unread,
 * and MarkAsRead is the only member that changes one afterwards.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Real-time notification for marketplace events
    /// </summary>
    public class MarketplaceNotification : BaseEntity
    {
        /// <summary>
        /// Recipient of the notification. Depending on the factory, this is the buyer or the seller
        /// of the listing.
        /// </summary>
        public Guid UserId { get; private set; }
        public virtual ApplicationUser User { get; private set; }
        
        /// <summary>
        /// Machine-readable code set by the factory, such as offer_accepted or item_shipped. The
        /// same code can come from more than one factory, as purchase_completed does.
        /// </summary>
        public string Type { get; private set; } = string.Empty;
        public string Title { get; private set; } = string.Empty;
        public string Message { get; private set; } = string.Empty;
        
        /// <summary>
        /// Only the IDs relevant to the event are filled. For example, CreatePurchaseCompleted sets
        /// RelatedPurchaseId but leaves RelatedListingId null.
        /// </summary>
        public Guid? RelatedListingId { get; private set; }
        public Guid? RelatedOfferId { get; private set; }
        public Guid? RelatedPurchaseId { get; private set; }
        
        public bool IsRead { get; private set; }
        public DateTime? ReadAt { get; private set; }
        
        /// <summary>
        /// Protected, so instances come from the factories below.
        /// </summary>
        protected MarketplaceNotification() { }

        public static MarketplaceNotification CreateOfferAccepted(
            Guid buyerId,
            string listingTitle,
            Guid offerId,
            Guid listingId)
        {
            // The factories set CreatedAt but not UpdatedAt, and listingTitle is inserted as given
            // between quotes in Message.
            return new MarketplaceNotification
            {
                Id = SequentialGuid.NewGuid(),
                UserId = buyerId,
                Type = "offer_accepted",
                Title = "Offer Accepted!",
                Message = $"Your offer on '{listingTitle}' has been accepted. Complete your purchase to secure this item.",
                RelatedOfferId = offerId,
                RelatedListingId = listingId,
                IsRead = false,
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Addresses the seller with Type purchase_completed. CreatePurchaseNotification uses the
        /// same Type for the buyer, so only the recipient tells the two apart.
        /// </summary>
        public static MarketplaceNotification CreatePurchaseCompleted(
            Guid sellerId,
            string listingTitle,
            Guid purchaseId)
        {
            return new MarketplaceNotification
            {
                Id = SequentialGuid.NewGuid(),
                UserId = sellerId,
                Type = "purchase_completed",
                Title = "Item Sold!",
                Message = $"Your item '{listingTitle}' has been purchased. Please ship it promptly.",
                RelatedPurchaseId = purchaseId,
                IsRead = false,
                CreatedAt = DateTime.UtcNow
            };
        }

        public static MarketplaceNotification CreateNewOffer(
            Guid sellerId,
            string listingTitle,
            Guid offerId,
            Guid listingId)
        {
            return new MarketplaceNotification
            {
                Id = SequentialGuid.NewGuid(),
                UserId = sellerId,
                Type = "new_offer",
                Title = "New Offer Received!",
                Message = $"You have received a new offer on '{listingTitle}'.",
                RelatedOfferId = offerId,
                RelatedListingId = listingId,
                IsRead = false,
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Seller-side sale notice under Type sale_completed. Unlike CreatePurchaseCompleted, it
        /// also carries the listing ID.
        /// </summary>
        public static MarketplaceNotification CreateSaleNotification(
            Guid sellerId,
            string listingTitle,
            Guid purchaseId,
            Guid listingId)
        {
            return new MarketplaceNotification
            {
                Id = SequentialGuid.NewGuid(),
                UserId = sellerId,
                Type = "sale_completed",
                Title = "Item Sold!",
                Message = $"Your item '{listingTitle}' has been sold.",
                RelatedPurchaseId = purchaseId,
                RelatedListingId = listingId,
                IsRead = false,
                CreatedAt = DateTime.UtcNow
            };
        }

        public static MarketplaceNotification CreatePurchaseNotification(
            Guid buyerId,
            string listingTitle,
            Guid purchaseId,
            Guid listingId)
        {
            return new MarketplaceNotification
            {
                Id = SequentialGuid.NewGuid(),
                UserId = buyerId,
                Type = "purchase_completed",
                Title = "Purchase Complete!",
                Message = $"Your purchase of '{listingTitle}' is complete.",
                RelatedPurchaseId = purchaseId,
                RelatedListingId = listingId,
                IsRead = false,
                CreatedAt = DateTime.UtcNow
            };
        }

        public static MarketplaceNotification CreateOfferRejectedNotification(
            Guid buyerId,
            string listingTitle,
            Guid offerId,
            Guid listingId)
        {
            return new MarketplaceNotification
            {
                Id = SequentialGuid.NewGuid(),
                UserId = buyerId,
                Type = "offer_rejected",
                Title = "Offer Rejected",
                Message = $"Your offer on '{listingTitle}' was rejected.",
                RelatedOfferId = offerId,
                RelatedListingId = listingId,
                IsRead = false,
                CreatedAt = DateTime.UtcNow
            };
        }

        public static MarketplaceNotification CreatePaymentFailedNotification(
            Guid buyerId,
            string listingTitle,
            Guid purchaseId,
            Guid listingId)
        {
            return new MarketplaceNotification
            {
                Id = SequentialGuid.NewGuid(),
                UserId = buyerId,
                Type = "payment_failed",
                Title = "Payment Failed",
                Message = $"Payment failed for '{listingTitle}'. Please try again.",
                RelatedPurchaseId = purchaseId,
                RelatedListingId = listingId,
                IsRead = false,
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// trackingNumber is appended to the message as given, and a null value leaves nothing
        /// after "Tracking: ".
        /// </summary>
        public static MarketplaceNotification CreateShippingNotification(
            Guid buyerId,
            string listingTitle,
            Guid purchaseId,
            Guid listingId,
            string trackingNumber)
        {
            return new MarketplaceNotification
            {
                Id = SequentialGuid.NewGuid(),
                UserId = buyerId,
                Type = "item_shipped",
                Title = "Item Shipped!",
                Message = $"Your item '{listingTitle}' has been shipped. Tracking: {trackingNumber}",
                RelatedPurchaseId = purchaseId,
                RelatedListingId = listingId,
                IsRead = false,
                CreatedAt = DateTime.UtcNow
            };
        }

        public void MarkAsRead()
        {
            // Repeated calls do nothing, so ReadAt and UpdatedAt keep the time of the first read.
            if (!IsRead)
            {
                IsRead = true;
                ReadAt = DateTime.UtcNow;
                UpdatedAt = DateTime.UtcNow;
            }
        }
    }
}
