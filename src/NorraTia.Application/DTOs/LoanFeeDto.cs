using System;

namespace NorraTia.Application.DTOs
{
    /// <summary>
    /// Data transfer object for a loan fee
    /// </summary>
    public class LoanFeeDto
    {
        /// <summary>
        /// Gets or sets the fee ID
        /// </summary>
        public Guid Id { get; set; }
        
        /// <summary>
        /// Gets or sets the loan ID
        /// </summary>
        public Guid LoanId { get; set; }
        
        /// <summary>
        /// Gets or sets the fee amount
        /// </summary>
        public decimal Amount { get; set; }
        
        /// <summary>
        /// Gets or sets the reason for the fee
        /// </summary>
        public string Reason { get; set; } = string.Empty;
        
        /// <summary>
        /// Gets or sets the date the fee was applied
        /// </summary>
        public DateTime DateApplied { get; set; }
        
        /// <summary>
        /// Gets or sets whether the fee has been paid
        /// </summary>
        public bool IsPaid { get; set; }
        
        /// <summary>
        /// Gets or sets the date the fee was paid
        /// </summary>
        public DateTime? PaidDate { get; set; }
    }
}
