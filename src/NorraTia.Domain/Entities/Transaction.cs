using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Represents a financial transaction between registered organizations.
    /// Uses Stripe Checkout Sessions to facilitate the payment.
    /// </summary>
    public class Transaction : BaseEntity, ITenantEntity
    {
        public Guid ListingId { get; private set; }
        public Guid BuyerId { get; private set; }
        public Guid SellerId { get; private set; }
        
        public decimal Amount { get; private set; }
        public string Currency { get; private set; } = "USD";
        
        /// <summary>
        /// Represents the current state of the Stripe checkout/payment process
        /// </summary>
        public TransactionStatus Status { get; private set; }
        
        /// <summary>
        /// Stripe PaymentIntent ID associated with this transaction
        /// </summary>
        public string? StripePaymentIntentId { get; private set; }
        
        /// <summary>
        /// Stripe Checkout Session ID
        /// </summary>
        public string? StripeSessionId { get; private set; }
        /// <summary>
        /// The Stripe-hosted Checkout page URL (https://checkout.stripe.com/pay/cs_...)
        /// Stored so the buyer can resume the payment after navigating away.
        /// </summary>
        public string? StripeCheckoutUrl { get; private set; }
        
        /// <summary>
        /// Timestamp when the transaction was completed
        /// </summary>
        public DateTime? CompletedAt { get; private set; }
        
        /// <summary>
        /// Timestamp when the transaction was cancelled
        /// </summary>
        public DateTime? CancelledAt { get; private set; }
        
        /// <summary>
        /// Timestamp when the transaction was refunded
        /// </summary>
        public DateTime? RefundedAt { get; private set; }
        
        // Transaction metadata
        public string? CancellationReason { get; private set; }
        public string? RefundReason { get; private set; }
        
        // Navigation properties
        public virtual Listing? Listing { get; private set; }
        public virtual Organization? Buyer { get; private set; }
        public virtual Organization? Seller { get; private set; }

        // Tenant Isolation
        public Guid OrganizationId { get; set; }
        
        // EF Core constructor
        public Transaction() { }
        
        /// <summary>
        /// Create a new transaction
        /// </summary>
        public static Transaction Create(
            Guid listingId,
            Guid buyerId,
            Guid sellerId,
            decimal amount,
            string currency = "USD")
        {
            // The currency is not validated, and the amount only has to be greater than zero.
            if (listingId == Guid.Empty)
                throw new ArgumentException("Listing ID is required", nameof(listingId));
                
            if (buyerId == Guid.Empty)
                throw new ArgumentException("Buyer ID is required", nameof(buyerId));
                
            if (sellerId == Guid.Empty)
                throw new ArgumentException("Seller ID is required", nameof(sellerId));
                
            if (buyerId == sellerId)
                throw new ArgumentException("Buyer and seller cannot be the same organization");
                
            if (amount <= 0)
                throw new ArgumentException("Transaction amount must be positive", nameof(amount));
            
            var transaction = new Transaction
            {
                ListingId = listingId,
                BuyerId = buyerId,
                SellerId = sellerId,
                OrganizationId = sellerId, // Marketplace listings are owned/managed by seller's org
                Amount = amount,
                Currency = currency,
                Status = TransactionStatus.Pending,
                CreatedAt = DateTime.UtcNow
            };
            
            transaction.AddDomainEvent(new TransactionCreatedEvent(transaction));
            return transaction;
        }
        
        /// <summary>
        /// Set Stripe transaction details
        /// </summary>
        public void SetStripeDetails(string paymentIntentId, string sessionId, string? checkoutUrl = null)
        {
            // Can be called in any status and overwrites earlier Stripe ids; a null checkoutUrl
            // clears the stored URL.
            if (string.IsNullOrWhiteSpace(paymentIntentId))
                throw new ArgumentException("Payment intent ID is required", nameof(paymentIntentId));
                
            if (string.IsNullOrWhiteSpace(sessionId))
                throw new ArgumentException("Session ID is required", nameof(sessionId));
            
            StripePaymentIntentId = paymentIntentId;
            StripeSessionId = sessionId;
            StripeCheckoutUrl = checkoutUrl;
            
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Mark transaction as processing (payment details submitted)
        /// </summary>
        public void MarkAsProcessing()
        {
            // Pending is the only status that can move to Processing, so a repeated callback
            // throws rather than raising a second event.
            if (Status != TransactionStatus.Pending)
                throw new InvalidOperationException($"Cannot process transaction in {Status} status");
                
            Status = TransactionStatus.Processing;
            UpdatedAt = DateTime.UtcNow;
            
            AddDomainEvent(new TransactionProcessingEvent(this));
        }
        
        /// <summary>
        /// Mark transaction as completed successfully
        /// </summary>
        public void Complete()
        {
            // Completion requires Processing; a Pending transaction must be marked processing
            // first.
            if (Status != TransactionStatus.Processing)
                throw new InvalidOperationException($"Cannot complete transaction in {Status} status");
                
            Status = TransactionStatus.Completed;
            CompletedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
            
            AddDomainEvent(new TransactionCompletedEvent(this));
        }
        
        /// <summary>
        /// Cancel the transaction
        /// </summary>
        public void Cancel(string? reason = null)
        {
            // Cancelled is not excluded, so cancelling twice updates the timestamps and raises
            // another event.
            if (Status == TransactionStatus.Completed)
                throw new InvalidOperationException("Cannot cancel completed transaction");
                
            if (Status == TransactionStatus.Refunded)
                throw new InvalidOperationException("Cannot cancel refunded transaction");
                
            Status = TransactionStatus.Cancelled;
            CancelledAt = DateTime.UtcNow;
            CancellationReason = reason?.Trim();
            UpdatedAt = DateTime.UtcNow;
            
            AddDomainEvent(new TransactionCancelledEvent(this));
        }
        
        /// <summary>
        /// Refund the transaction
        /// </summary>
        public void Refund(string? reason = null)
        {
            if (Status != TransactionStatus.Completed)
                throw new InvalidOperationException("Can only refund completed transactions");
                
            Status = TransactionStatus.Refunded;
            RefundedAt = DateTime.UtcNow;
            RefundReason = reason?.Trim();
            UpdatedAt = DateTime.UtcNow;
            
            AddDomainEvent(new TransactionRefundedEvent(this));
        }
        
        /// <summary>
        /// Check if transaction can be cancelled
        /// </summary>
        public bool CanBeCancelled()
        {
            return Status == TransactionStatus.Pending || Status == TransactionStatus.Processing;
        }
        
        /// <summary>
        /// Check if transaction can be refunded
        /// </summary>
        public bool CanBeRefunded()
        {
            return Status == TransactionStatus.Completed;
        }
    }
}
