/*
 * Records a single payment owed on a loan and moves it through a small status flow. Create checks
 * the IDs, amount and description and starts the payment as Pending. RecordPaymentIntent attaches
 * the external payment intent reference, and Complete, MarkFailed and Refund change the status;
 * Refund is allowed only after Complete. Notes gather free text from MarkFailed, Refund and
 * AddNotes, and each call that changes state also stamps UpdatedAt.
 */
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Tracks payments for loan fees, late fees, or fines
/// </summary>
public class LoanPayment : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LoanId { get; private set; }
    public Guid PayerId { get; private set; }
    public LoanPaymentType PaymentType { get; private set; }
    public decimal Amount { get; private set; }
    public PaymentStatus Status { get; private set; }
    public string? StripePaymentIntentId { get; private set; }
    public string Description { get; private set; } = string.Empty;
    public DateTime? CompletedAt { get; private set; }

    // Enhanced tracking
    public DateTime? DueDate { get; private set; }
    public int? DaysOverdue { get; private set; }
    public string? Notes { get; private set; }

    // Navigation properties
    public EquipmentLoan Loan { get; private set; } = null!;
    public ApplicationUser Payer { get; private set; } = null!;

    // Link to structured fee item
    public Guid? LoanFeeId { get; private set; }
    public LoanFee? LoanFee { get; private set; }

    private LoanPayment() { } // EF Constructor

    /// <summary>
    /// Rejects empty organization, loan or payer IDs, a zero or negative amount and a blank
    /// description, then trims the description. DueDate, DaysOverdue and LoanFeeId are stored
    /// without checks.
    /// </summary>
    public static LoanPayment Create(
        Guid organizationId,
        Guid loanId,
        Guid payerId,
        LoanPaymentType paymentType,
        decimal amount,
        string description,
        DateTime? dueDate = null,
        int? daysOverdue = null,
        Guid? loanFeeId = null)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID cannot be empty", nameof(organizationId));
        if (loanId == Guid.Empty)
            throw new ArgumentException("Loan ID cannot be empty", nameof(loanId));
        if (payerId == Guid.Empty)
            throw new ArgumentException("Payer ID cannot be empty", nameof(payerId));
        if (amount <= 0)
            throw new ArgumentException("Amount must be greater than zero", nameof(amount));
        if (string.IsNullOrWhiteSpace(description))
            throw new ArgumentException("Description is required", nameof(description));

        return new LoanPayment
        {
            OrganizationId = organizationId,
            LoanId = loanId,
            PayerId = payerId,
            PaymentType = paymentType,
            Amount = amount,
            Description = description.Trim(),
            DueDate = dueDate,
            DaysOverdue = daysOverdue,
            LoanFeeId = loanFeeId,
            Status = PaymentStatus.Pending,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// The ID is trimmed before it is stored, and a second call replaces the earlier ID rather than
    /// being rejected.
    /// </summary>
    public void RecordPaymentIntent(string paymentIntentId)
    {
        if (string.IsNullOrWhiteSpace(paymentIntentId))
            throw new ArgumentException("Payment intent ID is required", nameof(paymentIntentId));

        StripePaymentIntentId = paymentIntentId.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    public void Complete()
    {
        // Returning early keeps the first CompletedAt, so a repeated completion does not move the
        // timestamp. Any other status, including Failed or Refunded, goes to Completed.
        if (Status == PaymentStatus.Completed)
            return; // Already complete

        Status = PaymentStatus.Completed;
        CompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets Failed from any status. A non-blank reason replaces existing Notes rather than
    /// appending, while a blank or null reason leaves Notes unchanged.
    /// </summary>
    public void MarkFailed(string? reason = null)
    {
        Status = PaymentStatus.Failed;
        if (!string.IsNullOrWhiteSpace(reason))
        {
            Notes = reason;
        }
        UpdatedAt = DateTime.UtcNow;
    }

    public void Refund(string? reason = null)
    {
        if (Status != PaymentStatus.Completed)
            throw new InvalidOperationException("Can only refund completed payments");

        Status = PaymentStatus.Refunded;
        if (!string.IsNullOrWhiteSpace(reason))
        {
            // With no earlier notes, null concatenates as empty and Trim drops the leading
            // newline, so reason damaged gives Refund reason: damaged. With notes late, the result
            // is late, a newline, then Refund reason: damaged.
            Notes = (Notes + "\nRefund reason: " + reason).Trim();
        }
        UpdatedAt = DateTime.UtcNow;
    }

    public void AddNotes(string notes)
    {
        if (string.IsNullOrWhiteSpace(notes))
            return;

        // The first note is stored trimmed on its own. Later notes join with a newline, and the
        // final Trim affects only the outer ends of the combined text.
        Notes = string.IsNullOrWhiteSpace(Notes) 
            ? notes.Trim() 
            : (Notes + "\n" + notes).Trim();
        UpdatedAt = DateTime.UtcNow;
    }
}
