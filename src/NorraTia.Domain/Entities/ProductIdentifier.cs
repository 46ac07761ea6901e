/*
 * Links one barcode-style identifier to a community catalog product and caches what an external
 * lookup returned for it. Create validates the identifier and normalises it. SetOemData and
 * SetLookupInfo later overwrite the cached manufacturer data and the raw lookup response, and
 * Verify marks the identifier as checked. All setters are private, so these methods are the only
 * way to change state after creation.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class ProductIdentifier : BaseEntity
{
    public Guid CommunityProductCatalogId { get; private set; }
    public virtual CommunityProductCatalog CommunityProductCatalog { get; private set; } = null!;
    
    public string IdentifierType { get; private set; } = string.Empty; // "EAN", "UPC", "MPN", "GTIN"
    public string IdentifierValue { get; private set; } = string.Empty;
    public string? OemProductName { get; private set; }
    public string? OemManufacturer { get; private set; }
    public int? OemMsrpCents { get; private set; }
    public string? OemMsrpCurrency { get; private set; } // "USD", "EUR", etc.
    public string? OemDescription { get; private set; }
    public string? OemImageUrls { get; private set; } // JSON array
    public string? OemCategory { get; private set; }
    public string? OemSpecifications { get; private set; } // JSON
    public string? LookupSource { get; private set; } // "UPC.com", "Amazon", etc.
    public string? LookupRawResponse { get; private set; } // Raw JSON response for caching
    public DateTime? LookupAt { get; private set; }
    public bool IsVerified { get; private set; }
    public DateTime? VerifiedAt { get; private set; }
    public string? VerifiedBy { get; private set; }

    /// <summary>
    /// Private, so outside code must go through Create to get a new instance.
    /// </summary>
    private ProductIdentifier() { }

    public static ProductIdentifier Create(
        Guid communityProductCatalogId,
        string identifierType,
        string identifierValue)
    {
        if (communityProductCatalogId == Guid.Empty)
            throw new ArgumentException("Catalog ID is required", nameof(communityProductCatalogId));

        if (string.IsNullOrWhiteSpace(identifierType))
            throw new ArgumentException("Identifier type is required", nameof(identifierType));

        if (string.IsNullOrWhiteSpace(identifierValue))
            throw new ArgumentException("Identifier value is required", nameof(identifierValue));

        // Example: type ean with value " 123 " is stored as EAN and 123. The type is not trimmed
        // and the value is not upper-cased.
        return new ProductIdentifier
        {
            Id = SequentialGuid.NewGuid(),
            CommunityProductCatalogId = communityProductCatalogId,
            IdentifierType = identifierType.ToUpperInvariant(),
            IdentifierValue = identifierValue.Trim(),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    public void SetOemData(
        string? productName,
        string? manufacturer,
        int? msrpCents,
        string? msrpCurrency,
        string? description,
        string? imageUrls,
        string? category,
        string? specifications)
    {
        OemProductName = productName;
        OemManufacturer = manufacturer;
        OemMsrpCents = msrpCents;
        // A null currency is stored as USD, so after this call OemMsrpCurrency is never null, even
        // when no price was given.
        OemMsrpCurrency = msrpCurrency ?? "USD";
        OemDescription = description;
        OemImageUrls = imageUrls;
        OemCategory = category;
        OemSpecifications = specifications;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Overwrites any earlier lookup, so only the latest source and raw response are kept, with
    /// LookupAt set to now.
    /// </summary>
    public void SetLookupInfo(string source, string rawResponse)
    {
        LookupSource = source;
        LookupRawResponse = rawResponse;
        LookupAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// There is no guard, so verifying again overwrites VerifiedAt and VerifiedBy.
    /// </summary>
    public void Verify(string verifiedBy)
    {
        IsVerified = true;
        VerifiedAt = DateTime.UtcNow;
        VerifiedBy = verifiedBy;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Divides the stored cents by 100 as a decimal, so 1999 gives 19.99; null cents give null.
    /// </summary>
    public decimal? OemMsrpUsd => OemMsrpCents.HasValue 
        ? OemMsrpCents.Value / 100m 
        : null;
}
