/*
 * Holds a model railroad product entry scoped to one organization: its identity, classification,
 * livery, MSRP and market-value pricing, contribution and verification tracking, extra details and
 * a free-form attribute bag. Prices are stored as integer cents and exposed through unmapped
 * decimal wrappers that convert in both directions, so UpdateMarketValue writes through
 * CurrentMarketValue into CurrentMarketValueCents. Create checks the four required text fields and
 * stamps the id and times. Every property also has a public setter, but only the three instance
 * methods refresh UpdatedAt.
 */
using System.ComponentModel.DataAnnotations.Schema;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Community-driven product catalog (SkyHooks alternative).
/// Co-op model: contribute product data, earn free MSRP + market value lookups.
/// </summary>
public class CommunityProductCatalog : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    // Product Identity
    public string Manufacturer { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public string? UpcBarcode { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? ProductLine { get; set; }

    // Equipment Classification
    public string? Type { get; set; } // Freight, Passenger, Locomotive, Track, Accessory
    public string? SubType { get; set; } // Specific equipment type
    /// <summary>
    /// Required by Create along with manufacturer, SKU and product name; defaults to empty only for
    /// the parameterless path.
    /// </summary>
    public string Scale { get; set; } = string.Empty; // HO, N, O, G, etc.

    // Livery & Details
    public string? RoadName { get; set; } // Union Pacific, BNSF, etc.
    public string? RoadNumber { get; set; }
    public string? Era { get; set; } // Early Steam, Modern, DCC-Ready, etc.
    public string? PaintScheme { get; set; }

    // Pricing - Original MSRP
    public int? MsrpOriginalCents { get; set; }
    /// <summary>
    /// Kept apart from UpdatedAt so the date of the price quote can differ from when the row
    /// changed.
    /// </summary>
    public DateTime? MsrpAsOfDate { get; set; }
    public string MsrpCurrency { get; set; } = "USD";
    public string? MsrpSource { get; set; } // Manufacturer catalog, website, etc.

    // === Compatibility API Wrappers ===
    [NotMapped] public decimal? MsrpOriginal { get => MsrpOriginalCents.HasValue ? MsrpOriginalCents.Value / 100.0m : null; set => MsrpOriginalCents = value.HasValue ? (int)(value.Value * 100) : null; }
    /// <summary>
    /// The setter multiplies by 100 and casts to int, which truncates toward zero: 12.345 is stored
    /// as 1234 cents and reads back as 12.34, and -0.019 becomes -1. A scaled value beyond int
    /// range throws OverflowException. MsrpOriginal, above, converts the same way.
    /// </summary>
    [NotMapped] public decimal? CurrentMarketValue { get => CurrentMarketValueCents.HasValue ? CurrentMarketValueCents.Value / 100.0m : null; set => CurrentMarketValueCents = value.HasValue ? (int)(value.Value * 100) : null; }
    /// <summary>
    /// An alias for MsrpCurrency, so writing Currency also changes the MSRP currency; market value
    /// has no currency field of its own.
    /// </summary>
    [NotMapped] public string Currency { get => MsrpCurrency; set => MsrpCurrency = value; }

    // Pricing - Current Market Value
    public int? CurrentMarketValueCents { get; set; }
    public DateTime? MarketValueAsOf { get; set; }
    public string? MarketValueSource { get; set; } // ConnectedRail integration, manual entry, auction data

    // Depreciation/Appreciation Rules
    public decimal? DepreciationPercent { get; set; } // 0-100
    public bool? IsAppreciating { get; set; }

    // Additional Fields
    public string? Description { get; set; }
    public decimal? LengthInches { get; set; }
    public decimal? WeightOunces { get; set; }
    public string? MinimumRadius { get; set; }
    public bool? HasDcc { get; set; }
    public bool? HasSound { get; set; }
    public string? PowerType { get; set; }
    public int? YearIntroduced { get; set; }
    public bool? IsLimitedEdition { get; set; }
    public string? ManufacturerUrl { get; set; }
    public string? ImageUrl { get; set; }

    // Community Contribution Tracking
    public Guid? ContributedByUserId { get; set; }
    public virtual ApplicationUser? ContributedBy { get; set; }
    /// <summary>
    /// Starts at 1 for a new record; apart from the public setter, only IncrementContributionCount
    /// changes it.
    /// </summary>
    public int ContributionCount { get; set; } = 1; // Number of times contributed/updated
    public bool IsVerified { get; set; }
    public Guid? VerifiedByUserId { get; set; }
    public virtual ApplicationUser? VerifiedBy { get; set; }
    public DateTime? VerifiedAt { get; set; }

    // Data Quality
    public int CompletenessScore { get; set; } // 0-100
    public string? DataSource { get; set; } // Manual, CSV import, API integration

    // Extended Attributes (JSON)
    public Dictionary<string, object> ExtendedAttributes { get; set; } = new();

    // Navigation Properties
    public virtual ICollection<ProductIdentifier> ProductIdentifiers { get; set; } = new List<ProductIdentifier>();
    /// <summary>
    /// Both navigation collections start as empty lists so callers can add items without null
    /// checks.
    /// </summary>
    public virtual ICollection<MarketPriceHistory> MarketPriceHistories { get; set; } = new List<MarketPriceHistory>();

    /// <summary>
    /// Throws ArgumentException for the first blank field, checked in the order manufacturer, sku,
    /// productName, scale. organizationId is not checked, so Guid.Empty passes. A new Id is
    /// generated here, and ContributionCount keeps its initializer value of 1.
    /// </summary>
    public static CommunityProductCatalog Create(
        Guid organizationId,
        string manufacturer,
        string sku,
        string productName,
        string scale,
        Guid? contributedByUserId = null)
    {
        if (string.IsNullOrWhiteSpace(manufacturer))
            throw new ArgumentException("Manufacturer is required", nameof(manufacturer));
        if (string.IsNullOrWhiteSpace(sku))
            throw new ArgumentException("SKU is required", nameof(sku));
        if (string.IsNullOrWhiteSpace(productName))
            throw new ArgumentException("Product name is required", nameof(productName));
        if (string.IsNullOrWhiteSpace(scale))
            throw new ArgumentException("Scale is required", nameof(scale));

        return new CommunityProductCatalog
        {
            Id = Guid.NewGuid(),
            OrganizationId = organizationId,
            Manufacturer = manufacturer,
            Sku = sku,
            ProductName = productName,
            Scale = scale,
            ContributedByUserId = contributedByUserId,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// There is no guard on prior state: verifying again overwrites the verifier and VerifiedAt,
    /// and no method here clears IsVerified.
    /// </summary>
    public void Verify(Guid verifiedByUserId)
    {
        IsVerified = true;
        VerifiedByUserId = verifiedByUserId;
        VerifiedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Goes through the decimal wrapper, so the value is truncated to whole cents (19.999 is stored
    /// as 1999). asOf is stored as given, MarketValueSource is left unchanged, and UpdatedAt takes
    /// the current clock.
    /// </summary>
    public void UpdateMarketValue(decimal value, DateTime asOf)
    {
        CurrentMarketValue = value;
        MarketValueAsOf = asOf;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementContributionCount()
    {
        ContributionCount++;
        UpdatedAt = DateTime.UtcNow;
    }
}
