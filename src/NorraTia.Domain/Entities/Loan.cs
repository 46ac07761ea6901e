/*
 * Plain data holders with public setters and no validation. Loan links one rolling stock item to a
 * member identified by a string, with a status and checkout, due and return dates. LoanFee records
 * a single charge and its payment state.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities;

public class Loan : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid RollingStockId { get; set; }
    public string MemberId { get; set; } = string.Empty;
    public LoanStatus Status { get; set; }
    public DateTime CheckoutDate { get; set; }
    public DateTime DueDate { get; set; }
    /// <summary>
    /// Nullable, and nothing in this class ties it to Status.
    /// </summary>
    public DateTime? ReturnDate { get; set; }
    public string? Notes { get; set; }

    // Navigation properties
    public virtual Organization Organization { get; set; } = null!;
    public virtual RollingStock RollingStock { get; set; } = null!;
}

public class LoanFee
{
    public Guid Id { get; set; }
    public Guid LoanId { get; set; }
    public LoanFeeType FeeType { get; set; }
    public decimal Amount { get; set; }
    public string Description { get; set; } = string.Empty;
    public DateTime DateApplied { get; set; }
    public bool IsPaid { get; set; }
    public DateTime? DatePaid { get; set; }
    public string? PaymentTransactionId { get; set; }

    /// <summary>
    /// This navigation points to EquipmentLoan, a type distinct from the Loan class above, through
    /// LoanId.
    /// </summary>
    public virtual EquipmentLoan Loan { get; set; } = null!;
}
