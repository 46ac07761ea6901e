/*
 * Records a purchase tied to a loan as plain settable properties with no checks.
 * PaymentTransactionId starts empty, while Notes has no initializer and so starts null.
 */
namespace NorraTia.Domain.Entities
{
    public class LoanPurchase
    {
        public Guid Id { get; set; }
        public Guid LoanId { get; set; }
        public DateTime PurchaseDate { get; set; }
        public decimal PurchasePrice { get; set; }
        public string Notes { get; set; }

        // Payment/Transaction reference
        public string PaymentTransactionId { get; set; } = string.Empty;

        // Navigation property
        public virtual EquipmentLoan? Loan { get; set; }
    }
}
