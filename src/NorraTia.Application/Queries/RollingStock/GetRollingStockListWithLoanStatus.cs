using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

/// <summary>
/// Query to retrieve rolling stock list with loan status information.
/// This extended version includes loan information for available rolling stock.
/// </summary>
public class GetRollingStockListWithLoanStatusQuery : IQuery<Result<List<RollingStockWithLoanDto>>>
{
    /// <summary>
    /// Both scope IDs are nullable, so a query can carry either one, both or neither; this type
    /// does not require any of them.
    /// </summary>
    public Guid? OrganizationId { get; set; }
    public Guid? UserId { get; set; }
    /// <summary>
    /// Both filters start false. This type does not check whether both are set to true at once.
    /// </summary>
    public bool ShowOnlyLoaned { get; set; } = false; // Filter to show only loaned items
    public bool ShowOnlyAvailable { get; set; } = false; // Filter to show only non-loaned items
}

/// <summary>
/// DTO that extends RollingStock with loan information.
/// </summary>
public class RollingStockWithLoanDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Manufacturer { get; set; }
    public string? ModelNumber { get; set; }
    public string? Model { get; set; }
    public string RoadName { get; set; } = string.Empty;
    public string RoadNumber { get; set; } = string.Empty;
    public string Scale { get; set; }
    public decimal? PurchasePrice { get; set; }
    public decimal? CurrentValue { get; set; }
    public RollingStockType Type { get; set; }
    public ItemCondition Condition { get; set; }
    public bool HasDcc { get; set; }
    public string? PrimaryPhotoUrl { get; set; }
    public string? Era { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Entries start as "Active" unless a status is assigned.
    /// </summary>
    public string DerivedStatus { get; set; } = "Active";
    public bool IsDuplicate { get; set; }
    public Guid? ParentItemId { get; set; }
    public PostSaleAction? DefaultPostSaleAction { get; set; }
    public bool HasActiveListing { get; set; }

    // Loan-specific fields
    public bool IsOnLoan { get; set; }
    /// <summary>
    /// The nullable loan fields stay null and IsOverdue stays false unless they are set, so an
    /// entry that is not on loan reads as having no borrower or due date.
    /// </summary>
    public string? LoanStatus { get; set; }
    public Guid? CurrentLoanId { get; set; }
    public string? BorrowerName { get; set; }
    public DateTime? LoanDueDate { get; set; }
    public int? DaysUntilDue { get; set; }
    public bool IsOverdue { get; set; }

    // Club-related fields
    public string? LoanedFromClub { get; set; }
    public Guid? OwnerClubId { get; set; }
}
