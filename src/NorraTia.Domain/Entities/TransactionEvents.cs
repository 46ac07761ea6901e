/*
 * Five domain event types, one per stage of a Transaction: created, processing, completed,
 * cancelled and refunded. Each holds the transaction it was raised for and sets OccurredAt once,
 * in its constructor. The events are identical in shape, so handlers tell the stages apart only by
 * the class they receive.
 */
namespace NorraTia.Domain.Entities
{
    using NorraTia.SharedKernel;

    public class TransactionCreatedEvent : IDomainEvent
    {
        public Transaction Transaction { get; }
        public DateTime OccurredAt { get; }

        public TransactionCreatedEvent(Transaction transaction)
        {
            Transaction = transaction;
            // The timestamp is the UTC time the event object is built, not a time read from the
            // transaction.
            OccurredAt = DateTime.UtcNow;
        }
    }

    public class TransactionProcessingEvent : IDomainEvent
    {
        public Transaction Transaction { get; }
        public DateTime OccurredAt { get; }

        public TransactionProcessingEvent(Transaction transaction)
        {
            Transaction = transaction;
            OccurredAt = DateTime.UtcNow;
        }
    }

    public class TransactionCompletedEvent : IDomainEvent
    {
        public Transaction Transaction { get; }
        public DateTime OccurredAt { get; }

        public TransactionCompletedEvent(Transaction transaction)
        {
            Transaction = transaction;
            OccurredAt = DateTime.UtcNow;
        }
    }

    public class TransactionCancelledEvent : IDomainEvent
    {
        public Transaction Transaction { get; }
        public DateTime OccurredAt { get; }

        public TransactionCancelledEvent(Transaction transaction)
        {
            Transaction = transaction;
            OccurredAt = DateTime.UtcNow;
        }
    }

    public class TransactionRefundedEvent : IDomainEvent
    {
        public Transaction Transaction { get; }
        public DateTime OccurredAt { get; }

        public TransactionRefundedEvent(Transaction transaction)
        {
            Transaction = transaction;
            OccurredAt = DateTime.UtcNow;
        }
    }
}
