/*
 * Records one checkout of a rolling stock item to a borrower, with dates, condition, notes and
 * photo links at checkout and return, and a renewal count. Every property has a public setter, so
 * callers change Status and the dates directly. The computed properties only read Status, DueDate
 * and the current UTC time.
 */
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class EquipmentLoan : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid RollingStockId { get; set; }
    public Guid BorrowerId { get; set; }
    public Guid? CheckedOutById { get; set; }
    public Guid? ReturnedToId { get; set; }
    public DateTime CheckoutDate { get; set; }
    public DateTime DueDate { get; set; }
    public DateTime? ReturnDate { get; set; }
    public DateTime? LastRenewedDate { get; set; }
    public EquipmentCondition ConditionAtCheckout { get; set; }
    public EquipmentCondition? ConditionAtReturn { get; set; }
    public string? CheckoutNotes { get; set; }
    public string? ReturnNotes { get; set; }
    public string? CheckoutPhotoUrl { get; set; }
    public string? ReturnPhotoUrl { get; set; }
    public LoanStatus Status { get; set; }
    public int RenewalCount { get; set; }

    // Computed properties
    public bool IsOverdue => Status == LoanStatus.Active && DateTime.UtcNow > DueDate;
    /// <summary>
    /// TimeSpan.Days truncates: a loan due 2.5 days ago gives 2, and one that became overdue within
    /// the last day is overdue yet gives 0.
    /// </summary>
    public int DaysOverdue => IsOverdue ? (DateTime.UtcNow - DueDate).Days : 0;
    /// <summary>
    /// A loan due in 1 day 23 hours gives 1. Non-active loans give 0 here and in DaysOverdue.
    /// </summary>
    public int DaysUntilDue => Status == LoanStatus.Active && !IsOverdue ? (DueDate - DateTime.UtcNow).Days : 0;

    // Navigation properties
    public Organization Organization { get; set; } = null!;
    public RollingStock Equipment { get; set; } = null!;
    public ApplicationUser Borrower { get; set; } = null!;
    public ApplicationUser? CheckedOutBy { get; set; }
    public ApplicationUser? ReturnedTo { get; set; }
}
