using NorraTia.Application.DTOs.Marketplace;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.DTOs
{
    /// <summary>
    /// DTO for marketplace listing
    /// </summary>
    public class MarketplaceListingDto
    {
        /// <summary>
        /// Gets or sets the listing ID
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the rolling stock ID
        /// </summary>
        public Guid RollingStockId { get; set; }

        /// <summary>
        /// Gets or sets the listing title
        /// </summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the listing description
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the asking price
        /// </summary>
        public decimal AskingPrice { get; set; }

        /// <summary>
        /// Gets or sets the shipping price (null for pickup only)
        /// </summary>
        public decimal? ShippingPrice { get; set; }

        /// <summary>
        /// Read-only alias of AskingPrice; it excludes ShippingPrice and is never stored on its
        /// own.
        /// </summary>
        public decimal Price { get { return AskingPrice; } }

        /// <summary>
        /// Gets or sets the listing status
        /// </summary>
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the seller's user ID
        /// </summary>
        public Guid SellerId { get; set; }

        /// <summary>
        /// Gets or sets the seller's name
        /// </summary>
        public string SellerName { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the reporting mark (e.g., "UP", "BNSF")
        /// </summary>
        public string? ReportingMark { get; set; }

        /// <summary>
        /// Gets or sets the road number
        /// </summary>
        public string? RoadNumber { get; set; }

        /// <summary>
        /// Gets or sets the road name
        /// </summary>
        public string? RoadName { get; set; }

        /// <summary>
        /// Gets or sets the scale
        /// </summary>
        public string? Scale { get; set; }

        /// <summary>
        /// Gets or sets the manufacturer
        /// </summary>
        public string? Manufacturer { get; set; }

        /// <summary>
        /// Gets or sets the model number
        /// </summary>
        public string? ModelNumber { get; set; }

        /// <summary>
        /// Gets or sets the condition
        /// </summary>
        public string? Condition { get; set; }

        /// <summary>
        /// Gets or sets the era
        /// </summary>
        public string? Era { get; set; }

        /// <summary>
        /// Gets or sets the notes/additional information
        /// </summary>
        public string? Notes { get; set; }

        /// <summary>
        /// Gets or sets the photo URLs
        /// </summary>
        public List<string> PhotoUrls { get; set; } = new List<string>();

        /// <summary>
        /// Gets or sets the primary photo URL
        /// </summary>
        public string? PrimaryPhotoUrl { get; set; }

        /// <summary>
        /// Gets or sets the number of photos
        /// </summary>
        public int PhotoCount { get; set; }

        /// <summary>
        /// Gets or sets the shipping options
        /// </summary>
        public ShippingOptions ShippingOptions { get; set; }

        /// <summary>
        /// Gets or sets the number of views
        /// </summary>
        public int ViewCount { get; set; }

        /// <summary>
        /// Gets or sets the number of watchers
        /// </summary>
        public int WatcherCount { get; set; }

        /// <summary>
        /// Gets or sets whether the listing is featured
        /// </summary>
        public bool IsFeatured { get; set; }

        /// <summary>
        /// Gets or sets whether to promote the listing
        /// </summary>
        public bool IsPromoted { get; set; }

        /// <summary>
        /// Gets or sets whether to allow offers
        /// </summary>
        public bool AllowOffers { get; set; }

        /// <summary>
        /// Gets or sets the minimum offer amount
        /// </summary>
        public decimal? MinimumOfferAmount { get; set; }

        /// <summary>
        /// Gets or sets the creation date
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Gets or sets the last update date
        /// </summary>
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// Gets or sets the expiration date
        /// </summary>
        public DateTime? ExpiresAt { get; set; }
        
        /// <summary>
        /// Gets or sets the maintenance record count for this item
        /// </summary>
        public int MaintenanceRecordCount { get; set; }
        
        /// <summary>
        /// Gets or sets the location of the item
        /// </summary>
        public string? Location { get; set; }
        
        /// <summary>
        /// Gets or sets the detailed rolling stock information
        /// </summary>
        public Interfaces.RollingStockSummary? RollingStockDetails { get; set; }
    }

}
