/*
 * Defines the request for active loans and the flat LoanDto row it returns, wrapped in a Result so
 * that a handler can report a failure instead of a list. The query holds only optional filter
 * values, and nothing in it filters data or works with dates.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Loans;

public class GetActiveLoansQuery : IQuery<Result<List<LoanDto>>>
{
    public Guid? OrganizationId { get; set; }
    public Guid? BorrowerId { get; set; }
    public bool IncludeOverdue { get; set; } = true;
}

public class LoanDto
{
    public Guid Id { get; set; }
    public Guid ClubId { get; set; }
    public string ClubName { get; set; } = string.Empty;
    public Guid RollingStockId { get; set; }
    public string EquipmentName { get; set; } = string.Empty;
    public string RoadName { get; set; } = string.Empty;
    public string RoadNumber { get; set; } = string.Empty;
    public Guid BorrowerId { get; set; }
    public string BorrowerName { get; set; } = string.Empty;
    public string BorrowerEmail { get; set; } = string.Empty;
    public DateTime CheckoutDate { get; set; }
    public DateTime DueDate { get; set; }
    public EquipmentCondition ConditionAtCheckout { get; set; }
    public string? CheckoutNotes { get; set; }
    public LoanStatus Status { get; set; }
    /// <summary>
    /// IsOverdue, DaysOverdue and DaysUntilDue are plain settable values, so whatever builds the
    /// DTO must fill them, because nothing here derives them from DueDate.
    /// </summary>
    public bool IsOverdue { get; set; }
    public int DaysOverdue { get; set; }
    public int DaysUntilDue { get; set; }
    public int RenewalCount { get; set; }
}
