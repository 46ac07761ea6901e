/*
 * Defines the request and result shapes for a paged loan history. The query takes optional filters
 * for organization, borrower, rolling stock and a start and end date, plus paging that defaults to
 * page 1 with 50 rows. LoanHistoryResult holds one page of LoanHistoryDto rows next to TotalCount
 * and the page settings, so a caller can work out the page count; for example, 120 with a page
 * size of 50 gives 3 pages.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Queries.Loans;

/// <summary>
/// Query to get loan history with filtering support
/// </summary>
public class GetLoanHistoryQuery : IQuery<Result<LoanHistoryResult>>
{
    public Guid? OrganizationId { get; set; }
    public Guid? BorrowerId { get; set; }
    public Guid? RollingStockId { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    /// <summary>
    /// These defaults apply only when the caller leaves the values unset; nothing here rejects a
    /// zero or negative page number or size.
    /// </summary>
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}

/// <summary>
/// DTO for loan history records
/// </summary>
public class LoanHistoryDto
{
    public Guid Id { get; set; }
    public string ClubName { get; set; } = string.Empty;
    public string EquipmentName { get; set; } = string.Empty;
    public string RoadName { get; set; } = string.Empty;
    public string RoadNumber { get; set; } = string.Empty;
    public string BorrowerName { get; set; } = string.Empty;
    public DateTime CheckoutDate { get; set; }
    public DateTime DueDate { get; set; }
    public DateTime? ReturnDate { get; set; }
    public EquipmentCondition ConditionAtCheckout { get; set; }
    public EquipmentCondition? ConditionAtReturn { get; set; }
    public LoanStatus Status { get; set; }
    public int RenewalCount { get; set; }
    public bool WasOverdue { get; set; }
    public int DaysOverdue { get; set; }
}

/// <summary>
/// Result containing paginated loan history
/// </summary>
public class LoanHistoryResult
{
    /// <summary>
    /// Loans starts as an empty list, so a newly built result never has a null collection.
    /// </summary>
    public List<LoanHistoryDto> Loans { get; set; } = new();
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
}
