using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents an ownership transfer event for a piece of rolling stock
/// Used to track the history of ownership changes over time
/// </summary>
public class OwnershipHistory : BaseEntity, ITenantEntity
{
    // ============================================
    // TENANT FIELDS
    // ============================================

    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;
    
    // ============================================
    // ROLLING STOCK & OWNERSHIP
    // ============================================
    
    public Guid RollingStockId { get; private set; }
    public virtual RollingStock RollingStock { get; private set; } = null!;
    
    // ============================================
    // TRANSFER DETAILS
    // ============================================
    
    /// <summary>
    /// Type of ownership event (sold, leased, transferred, etc.)
    /// </summary>
    public OwnershipEventType EventType { get; private set; }
    
    /// <summary>
    /// How this piece was acquired (purchased, leased, inherited, etc.)
    /// </summary>
    public AcquisitionMethod AcquisitionMethod { get; private set; }
    
    // ============================================
    // OWNERS
    // ============================================
    
    /// <summary>
    /// Organization that previously owned this item (null if acquired from manufacturer)
    /// </summary>
    public Guid? PreviousOrganizationId { get; private set; }
    public virtual Organization? PreviousOrganization { get; private set; }
    
    /// <summary>
    /// Organization that now owns this item
    /// </summary>
    public Guid NewOrganizationId { get; private set; }
    public virtual Organization NewOrganization { get; private set; } = null!;
    
    // ============================================
    // TRANSACTION DETAILS
    // ============================================
    
    /// <summary>
    /// User who initiated/recorded this transfer
    /// </summary>
    public Guid InitiatedByUserId { get; private set; }
    
    /// <summary>
    /// Date the transfer occurred
    /// </summary>
    public DateTime EventDate { get; private set; }
    
    /// <summary>
    /// Purchase/lease price (if applicable)
    /// </summary>
    public decimal? Price { get; private set; }
    
    /// <summary>
    /// Currency code (USD, EUR, etc.)
    /// </summary>
    public string? CurrencyCode { get; private set; }
    
    // ============================================
    // HISTORICAL SNAPSHOT
    // ============================================
    
    /// <summary>
    /// Name of previous owner at time of transfer (snapshot for historical record)
    /// </summary>
    public string? PreviousOwnerName { get; private set; }
    
    /// <summary>
    /// Name of new owner at time of transfer (snapshot for historical record)
    /// </summary>
    public string? NewOwnerName { get; private set; }
    
    // ============================================
    // ADDITIONAL METADATA
    // ============================================
    
    /// <summary>
    /// Source of acquisition (manufacturer name, railroad, dealer, etc.)
    /// </summary>
    public string? Source { get; private set; }
    
    /// <summary>
    /// Reference number (bill of sale number, lease agreement number, etc.)
    /// </summary>
    public string? ReferenceNumber { get; private set; }
    
    /// <summary>
    /// Free text notes about the transfer
    /// </summary>
    public string? Notes { get; private set; }
    
    /// <summary>
    /// Foreign keys to related Document records (JSON list)
    /// </summary>
    public string? DocumentIdsJson { get; private set; }
    
    /// <summary>
    /// Condition of the item at time of transfer
    /// </summary>
    public string? ConditionAtTransfer { get; private set; }
    
    /// <summary>
    /// Whether this ownership record has been verified by admin
    /// </summary>
    public bool IsVerified { get; private set; }
    
    /// <summary>
    /// Optional marketplace listing that led to this transfer
    /// </summary>
    public Guid? MarketplaceListingId { get; private set; }
    
    // ============================================
    // EF CORE CONSTRUCTOR
    // ============================================
    
    private OwnershipHistory() { }
    
    // ============================================
    // FACTORY METHODS
    // ============================================
    
    public static OwnershipHistory CreateTransfer(
        Guid rollingStockId,
        Guid previousOrganizationId,
        Guid newOrganizationId,
        Guid initiatedByUserId,
        OwnershipEventType eventType,
        AcquisitionMethod acquisitionMethod,
        decimal? price = null,
        string? currencyCode = null,
        string? notes = null,
        string? referenceNumber = null,
        Guid? marketplaceListingId = null)
    {
        if (rollingStockId == Guid.Empty)
            throw new ArgumentException("Rolling stock ID cannot be empty", nameof(rollingStockId));
        
        if (newOrganizationId == Guid.Empty)
            throw new ArgumentException("New organization ID cannot be empty", nameof(newOrganizationId));
        
        if (initiatedByUserId == Guid.Empty)
            throw new ArgumentException("Initiating user ID cannot be empty", nameof(initiatedByUserId));
        
        // The tenant is always the new owner, so after the transfer this record shows up under the
        // receiving organization and not the seller.
        return new OwnershipHistory
        {
            RollingStockId = rollingStockId,
            OrganizationId = newOrganizationId, // Tenant ID is the new owner
            PreviousOrganizationId = previousOrganizationId, // Always has the old owner for transfers
            NewOrganizationId = newOrganizationId,
            InitiatedByUserId = initiatedByUserId,
            EventType = eventType,
            AcquisitionMethod = acquisitionMethod,
            // Default EventDate to now, can be updated later if known historical date
            EventDate = DateTime.UtcNow,
            Price = price,
            CurrencyCode = currencyCode ?? (price.HasValue ? "USD" : null), // Default to USD if price is set
            Notes = notes,
            ReferenceNumber = referenceNumber,
            MarketplaceListingId = marketplaceListingId,
            IsVerified = false,
            CreatedAt = DateTime.UtcNow
            // Note: PreviousOwnerName and NewOwnerName should be set by application layer
            // after querying the organizations, or they can be left null for privacy
        };
    }

    /// <summary>
    /// Create an initial ownership record (no previous owner - item acquired)
    /// </summary>
    public static OwnershipHistory CreateAcquisition(
        Guid rollingStockId,
        Guid organizationId,
        Guid initiatedByUserId,
        AcquisitionMethod acquisitionMethod,
        string? previousOwnerName = null, // Useful for inheritance/gifts
        decimal? price = null,
        string? currencyCode = null,
        string? source = null,
        string? notes = null,
        string? referenceNumber = null,
        DateTime? eventDate = null) // Allow backdating acquisition
    {
        if (rollingStockId == Guid.Empty)
            throw new ArgumentException("Rolling stock ID cannot be empty", nameof(rollingStockId));

        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID cannot be empty", nameof(organizationId));

        if (initiatedByUserId == Guid.Empty)
            throw new ArgumentException("Initiating user ID cannot be empty", nameof(initiatedByUserId));

        return new OwnershipHistory
        {
            RollingStockId = rollingStockId,
            OrganizationId = organizationId,
            PreviousOrganizationId = null, // No previous owner in acquisition
            NewOrganizationId = organizationId,
            InitiatedByUserId = initiatedByUserId,
            EventType = OwnershipEventType.Acquired,
            AcquisitionMethod = acquisitionMethod,
            EventDate = eventDate ?? DateTime.UtcNow,
            PreviousOwnerName = previousOwnerName,
            Price = price,
            CurrencyCode = currencyCode ?? (price.HasValue ? "USD" : null), // Default to USD if price is set
            Source = source,
            Notes = notes,
            ReferenceNumber = referenceNumber,
            IsVerified = true, // Acquisitions are typically already verified by platform usage
            CreatedAt = DateTime.UtcNow
        };
    }

    // ============================================
    // METHODS
    // ============================================
    
    /// <summary>
    /// Mark ownership transfer as verified by admin
    /// </summary>
    public void Verify()
    {
        IsVerified = true;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Update notes about the transfer
    /// </summary>
    public void UpdateNotes(string? notes)
    {
        Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Link related documents (stored as JSON)
    /// </summary>
    public void SetDocumentIds(string? documentIdsJson)
    {
        DocumentIdsJson = documentIdsJson;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Update the condition at time of transfer
    /// </summary>
    public void SetConditionAtTransfer(string? condition)
    {
        ConditionAtTransfer = condition;
        UpdatedAt = DateTime.UtcNow;
    }
}
