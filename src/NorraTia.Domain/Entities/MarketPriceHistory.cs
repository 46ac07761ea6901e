/*
 * Holds one observed marketplace sale as a reference price for valuations. Create checks the three
 * required values and fills the ID and timestamps. The Set methods then fill optional groups of
 * fields, each overwriting its whole group and stamping UpdatedAt. NormalizeCondition maps
 * free-text condition labels to ItemCondition, and the two computed properties turn the stored
 * cent amounts into decimal currency units. Prices are kept as integer cents both in the listing
 * currency and in USD.
 */
using System;
using System.Collections.Generic;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Reference record of a marketplace sale price, used for valuations.
    /// </summary>
    public class MarketPriceHistory : BaseEntity
    {
        // Source tracking
        public string Source { get; private set; } = string.Empty;
        public int? SourceSiteId { get; private set; }
        public string? SourceItemId { get; private set; }
        public string? SourceUrl { get; private set; }
        
        // Product identification
        public string ProductTitle { get; private set; } = string.Empty;
        public string? Scale { get; private set; }
        public string? Type { get; private set; }
        public string? Manufacturer { get; private set; }
        public string? ModelNumber { get; private set; }
        public string? Sku { get; private set; }
        public string? RoadName { get; private set; }
        public string? RoadNumber { get; private set; }
        
        // Linking
        public Guid? CommunityProductCatalogId { get; private set; }
        public virtual CommunityProductCatalog? CommunityProductCatalog { get; private set; }
        
        // Pricing
        public int SalePriceOriginalCents { get; private set; }
        public string Currency { get; private set; } = "USD";
        /// <summary>
        /// USD amount in cents. Create copies the original cents here when no USD figure is given,
        /// and applies no conversion by ExchangeRateUsed.
        /// </summary>
        public int SalePriceUsdCents { get; private set; }
        public decimal ExchangeRateUsed { get; private set; } = 1.0m;
        
        // Condition
        public string? ConditionOriginal { get; private set; }
        /// <summary>
        /// Defaults to Good, which is also the fallback that NormalizeCondition returns for empty
        /// or unrecognised text.
        /// </summary>
        public Enums.ItemCondition ConditionNormalized { get; private set; } = Enums.ItemCondition.Good;
        
        // Listing metadata
        public DateTime? SoldAt { get; private set; }
        public DateTime? ListedAt { get; private set; }
        public DateTime FetchedAt { get; private set; } = DateTime.UtcNow;
        
        // Geography
        public string? Country { get; private set; }
        public string? Region { get; private set; }
        
        // Raw data for reference/audit
        public string? RawApiResponse { get; private set; }
        public string? ImageUrls { get; private set; }
        
        // Anonymization
        public bool SellerAnonymized { get; private set; }
        public Guid? OriginalSellerId { get; private set; }
        
        // Navigation
        public virtual ICollection<ValuationComparable>? ValuationComparables { get; private set; } = new List<ValuationComparable>();
        
        /// <summary>
        /// Private, so code outside the class can only get instances through Create.
        /// </summary>
        private MarketPriceHistory() { }
        
        /// <summary>
        /// Create a new market price entry
        /// </summary>
        public static MarketPriceHistory Create(
            string source,
            string productTitle,
            int salePriceOriginalCents,
            string currency = "USD",
            int? salePriceUsdCents = null,
            decimal exchangeRateUsed = 1.0m)
        {
            // Whitespace-only strings fail these checks just as null or empty ones do.
            if (string.IsNullOrWhiteSpace(source))
                throw new ArgumentException("Source is required", nameof(source));
            
            if (string.IsNullOrWhiteSpace(productTitle))
                throw new ArgumentException("Product title is required", nameof(productTitle));
            
            // Zero is rejected along with negatives, and no upper bound is checked.
            if (salePriceOriginalCents <= 0)
                throw new ArgumentException("Sale price must be positive", nameof(salePriceOriginalCents));
            
            // When salePriceUsdCents is null, the original cents are copied unchanged. A EUR sale
            // of 5000 cents therefore stores 5000 USD cents whatever exchangeRateUsed is, and
            // currency itself is not validated. FetchedAt, CreatedAt and UpdatedAt each read the
            // clock separately, so they can differ by a tick.
            return new MarketPriceHistory
            {
                Id = SequentialGuid.NewGuid(),
                Source = source,
                ProductTitle = productTitle,
                SalePriceOriginalCents = salePriceOriginalCents,
                Currency = currency,
                SalePriceUsdCents = salePriceUsdCents ?? salePriceOriginalCents,
                ExchangeRateUsed = exchangeRateUsed,
                FetchedAt = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
        }
        
        /// <summary>
        /// Each Set method assigns every one of its parameters, so passing null clears a field that
        /// was set before. A caller updating one value must pass the current values for the rest of
        /// the group.
        /// </summary>
        public void SetSourceDetails(int? siteId, string? itemId, string? url)
        {
            SourceSiteId = siteId;
            SourceItemId = itemId;
            SourceUrl = url;
            UpdatedAt = DateTime.UtcNow;
        }
        
        public void SetItemIdentification(string? scale, string? type, string? manufacturer, 
            string? modelNumber, string? sku, string? roadName, string? roadNumber)
        {
            Scale = scale;
            Type = type;
            Manufacturer = manufacturer;
            ModelNumber = modelNumber;
            Sku = sku;
            RoadName = roadName;
            RoadNumber = roadNumber;
            UpdatedAt = DateTime.UtcNow;
        }
        
        public void SetCondition(string? originalCondition, Enums.ItemCondition normalizedCondition)
        {
            ConditionOriginal = originalCondition;
            ConditionNormalized = normalizedCondition;
            UpdatedAt = DateTime.UtcNow;
        }
        
        public void SetDates(DateTime? soldAt, DateTime? listedAt)
        {
            SoldAt = soldAt;
            ListedAt = listedAt;
            UpdatedAt = DateTime.UtcNow;
        }
        
        public void SetLocation(string? country, string? region)
        {
            Country = country;
            Region = region;
            UpdatedAt = DateTime.UtcNow;
        }
        
        public void SetRawData(string? rawApiResponse, string? imageUrls)
        {
            RawApiResponse = rawApiResponse;
            ImageUrls = imageUrls;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// OriginalSellerId is kept only for anonymized sellers. SetSellerInfo(false, id) stores
        /// null, while SetSellerInfo(true, id) stores id.
        /// </summary>
        public void SetSellerInfo(bool anonymized, Guid? originalSellerId = null)
        {
            SellerAnonymized = anonymized;
            OriginalSellerId = anonymized ? originalSellerId : null;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Sets only the foreign key, not the CommunityProductCatalog navigation, and does not
        /// check that the catalog exists.
        /// </summary>
        public void LinkToCatalog(Guid catalogId)
        {
            CommunityProductCatalogId = catalogId;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Convert USD cents to dollars for display
        /// </summary>
        public decimal SalePriceUsd => SalePriceUsdCents / 100m;
        
        /// <summary>
        /// Convert original cents to currency for display
        /// </summary>
        public decimal SalePriceOriginal => SalePriceOriginalCents / 100m;
        
        /// <summary>
        /// Normalize condition string to enum
        /// </summary>
        public static Enums.ItemCondition NormalizeCondition(string? condition)
        {
            // Null, empty and whitespace-only input all yield Good rather than an error.
            if (string.IsNullOrWhiteSpace(condition))
                return Enums.ItemCondition.Good;
            
            // Lower-casing and trimming make matching ignore case and padding, so "  Near Mint "
            // becomes "near mint" and maps to Excellent. Only exact phrases match, so "Used -
            // Good" falls to the default, Good.
            return condition.ToLowerInvariant().Trim() switch
            {
                "new" or "nib" or "brand new" or "new in box" or "mint" => Enums.ItemCondition.Mint,
                "excellent" or "near mint" or "like new" or "open box" => Enums.ItemCondition.Excellent,
                "very good" or "pre-owned" or "good" or "used" => Enums.ItemCondition.Good,
                "acceptable" or "fair" => Enums.ItemCondition.Fair,
                "poor" => Enums.ItemCondition.Poor,
                "for parts" or "for parts or not working" or "parts" or "as is" => Enums.ItemCondition.Parts,
                _ => Enums.ItemCondition.Good
            };
        }
    }
}
