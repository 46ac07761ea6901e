/*
 * Models an offer to hand one piece of rolling stock from one organization to another, and what
 * happens to that offer. Create checks the ids and opens the request as Pending with an optional
 * expiry. From Pending, one of Accept, Decline, Cancel or Expire moves it to a final status.
 * Accept, Decline and Cancel throw on any request that is no longer Pending, while Expire simply
 * ignores it. IsActionable combines the status with the expiry clock.
 */
namespace NorraTia.Domain.Entities
{
    using NorraTia.SharedKernel;

    public class TransferRequest : BaseEntity, ITenantEntity
    {
        /// <summary>
        /// Tenant key; Create sets it to the sender organization, so the request belongs to the
        /// sender's tenant.
        /// </summary>
        public Guid OrganizationId { get; set; }

        public virtual Organization Organization { get; private set; } = null!;
        public Guid RollingStockId { get; private set; }
        public virtual RollingStock RollingStock { get; private set; } = null!;
        public Guid SenderOrganizationId { get; private set; }
        public virtual Organization SenderOrganization { get; private set; } = null!;
        public Guid SenderUserId { get; private set; }
        public Guid RecipientOrganizationId { get; private set; }
        public virtual Organization RecipientOrganization { get; private set; } = null!;
        public Guid RecipientUserId { get; private set; }
        public TransferRequestStatus Status { get; private set; } = TransferRequestStatus.Pending;
        public TransferType TransferType { get; private set; }
        public string ItemName { get; private set; } = string.Empty;
        public string? ItemDescription { get; private set; }
        public string? Message { get; private set; }
        public string? Notes { get; private set; }
        public DateTime? ExpiresAt { get; private set; }
        public DateTime? RespondedAt { get; private set; }
        public Guid? RespondedByUserId { get; private set; }
        public string? DeclineReason { get; private set; }

        private TransferRequest() { } // For EF Core

        /// <summary>
        /// Only the rolling stock and the two organization ids are checked; the two user ids and
        /// itemName are stored as given.
        /// </summary>
        public static TransferRequest Create(
            Guid rollingStockId,
            Guid senderOrganizationId,
            Guid senderUserId,
            Guid recipientOrganizationId,
            Guid recipientUserId,
            TransferType transferType,
            string itemName,
            string? itemDescription = null,
            string? message = null,
            string? notes = null,
            int? expiryDays = 30)
        {
            if (rollingStockId == Guid.Empty)
                throw new ArgumentException("Rolling stock ID cannot be empty", nameof(rollingStockId));

            if (senderOrganizationId == Guid.Empty)
                throw new ArgumentException("Sender organization ID cannot be empty", nameof(senderOrganizationId));

            if (recipientOrganizationId == Guid.Empty)
                throw new ArgumentException("Recipient organization ID cannot be empty", nameof(recipientOrganizationId));

            // Stops a request whose sender and recipient are the same organization.
            if (senderOrganizationId == recipientOrganizationId)
                throw new ArgumentException("Cannot transfer to the same organization", nameof(recipientOrganizationId));

            // With the default expiryDays of 30, ExpiresAt is 30 days after creation; passing null
            // leaves ExpiresAt null, and such a request never expires.
            return new TransferRequest
            {
                RollingStockId = rollingStockId,
                OrganizationId = senderOrganizationId,
                SenderOrganizationId = senderOrganizationId,
                SenderUserId = senderUserId,
                RecipientOrganizationId = recipientOrganizationId,
                RecipientUserId = recipientUserId,
                Status = TransferRequestStatus.Pending,
                TransferType = transferType,
                ItemName = itemName,
                ItemDescription = itemDescription,
                Message = message,
                Notes = notes,
                ExpiresAt = expiryDays.HasValue ? DateTime.UtcNow.AddDays(expiryDays.Value) : null,
                CreatedAt = DateTime.UtcNow
            };
        }

        public void Accept(Guid respondedByUserId)
        {
            if (Status != TransferRequestStatus.Pending)
                throw new InvalidOperationException($"Cannot accept a transfer request with status '{Status}'");

            // Only Accept checks the clock, so a request that is past its expiry but still Pending
            // can still be declined or cancelled.
            if (ExpiresAt.HasValue && ExpiresAt.Value < DateTime.UtcNow)
                throw new InvalidOperationException("This transfer request has expired");

            Status = TransferRequestStatus.Accepted;
            RespondedAt = DateTime.UtcNow;
            RespondedByUserId = respondedByUserId;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Decline(Guid respondedByUserId, string? reason = null)
        {
            if (Status != TransferRequestStatus.Pending)
                throw new InvalidOperationException($"Cannot decline a transfer request with status '{Status}'");

            Status = TransferRequestStatus.Declined;
            RespondedAt = DateTime.UtcNow;
            RespondedByUserId = respondedByUserId;
            DeclineReason = reason;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Cancel()
        {
            if (Status != TransferRequestStatus.Pending)
                throw new InvalidOperationException($"Cannot cancel a transfer request with status '{Status}'");

            // Cancel leaves RespondedAt and RespondedByUserId unset, unlike Accept and Decline.
            Status = TransferRequestStatus.Cancelled;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Expire()
        {
            // Returns quietly rather than throwing, so calling Expire on an accepted, declined or
            // already expired request changes nothing.
            if (Status != TransferRequestStatus.Pending)
                return;

            Status = TransferRequestStatus.Expired;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// True only while Pending and either without expiry or before ExpiresAt. At exactly
        /// ExpiresAt this is false, yet Accept at that instant still succeeds, because its check
        /// uses a strict less-than.
        /// </summary>
        public bool IsActionable => Status == TransferRequestStatus.Pending && (!ExpiresAt.HasValue || ExpiresAt.Value > DateTime.UtcNow);
    }
}
