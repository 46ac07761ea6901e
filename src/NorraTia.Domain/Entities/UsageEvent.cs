/*
 * Records one action with its actor, its target, its measured size (duration, items, bytes,
 * tokens), its credit cost and details of the request. Actor fields (organization, user, session)
 * are all optional. Create copies its arguments into a new record without checking them, and
 * stamps a fresh EventId and a UTC CreatedAt. Unlike the tenant entities around it, the class does
 * not derive from BaseEntity and uses a long Id.
 */
namespace NorraTia.Domain.Entities
{
    using NorraTia.SharedKernel;

    public class UsageEvent
    {
        /// <summary>
        /// Create never sets this numeric key, so it stays 0 until something else assigns it;
        /// EventId is the GUID identifier.
        /// </summary>
        public long Id { get; private set; }
        /// <summary>
        /// The initializer's GUID is replaced by the one Create assigns.
        /// </summary>
        public Guid EventId { get; private set; } = Guid.NewGuid();
        public Guid? OrganizationId { get; private set; }
        public Guid? UserId { get; private set; }
        public Guid? SessionId { get; private set; }
        public string Category { get; private set; } = string.Empty;
        public string EventType { get; private set; } = string.Empty;
        public string? EventSubType { get; private set; }
        public string? OperationCode { get; private set; }
        public string? EntityType { get; private set; }
        public Guid? EntityId { get; private set; }
        public int? DurationMs { get; private set; }
        public int? ItemCount { get; private set; }
        public long? ByteCount { get; private set; }
        public int? TokenCount { get; private set; }
        /// <summary>
        /// Not nullable, so events created without a cost record 0 credits.
        /// </summary>
        public int CreditCost { get; private set; }
        public string? CreditSource { get; private set; }
        public string? UserAgent { get; private set; }
        public string? IpAddress { get; private set; }
        public string? Referrer { get; private set; }
        public string? RequestPath { get; private set; }
        /// <summary>
        /// Free-form text; nothing here parses it or checks its format.
        /// </summary>
        public string? Metadata { get; private set; }
        public DateTime CreatedAt { get; private set; } = DateTime.UtcNow;

        private UsageEvent() { } // For EF Core

        /// <summary>
        /// category and eventType are the only required parameters, but they are not validated, so
        /// null or empty values pass straight through.
        /// </summary>
        public static UsageEvent Create(
            string category,
            string eventType,
            Guid? organizationId = null,
            Guid? userId = null,
            Guid? sessionId = null,
            string? eventSubType = null,
            string? operationCode = null,
            string? entityType = null,
            Guid? entityId = null,
            int? durationMs = null,
            int? itemCount = null,
            long? byteCount = null,
            int? tokenCount = null,
            int creditCost = 0,
            string? creditSource = null,
            string? userAgent = null,
            string? ipAddress = null,
            string? referrer = null,
            string? requestPath = null,
            string? metadata = null)
        {
            return new UsageEvent
            {
                EventId = Guid.NewGuid(),
                OrganizationId = organizationId,
                UserId = userId,
                SessionId = sessionId,
                Category = category,
                EventType = eventType,
                EventSubType = eventSubType,
                OperationCode = operationCode,
                EntityType = entityType,
                EntityId = entityId,
                DurationMs = durationMs,
                ItemCount = itemCount,
                ByteCount = byteCount,
                TokenCount = tokenCount,
                CreditCost = creditCost,
                CreditSource = creditSource,
                UserAgent = userAgent,
                IpAddress = ipAddress,
                Referrer = referrer,
                RequestPath = requestPath,
                Metadata = metadata,
                CreatedAt = DateTime.UtcNow
            };
        }
    }
}
