/*
 * Immutable domain event that ThrottleSession.Release raises each time a session is released. It
 * carries the session, organization and rolling stock ids passed in. OccurredAt is taken from the
 * UTC clock at construction.
 */
using System;
using System.Text.Json.Serialization;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Triggered when a throttle session is released.
    /// </summary>
    public sealed class ThrottleSessionReleasedEvent : IDomainEvent
    {
        public Guid ThrottleSessionId { get; }
        public Guid OrganizationId { get; }
        public Guid RollingStockId { get; }
        public DateTime OccurredAt { get; }

        [JsonConstructor]
        public ThrottleSessionReleasedEvent(
            Guid throttleSessionId,
            Guid organizationId,
            Guid rollingStockId)
        {
            ThrottleSessionId = throttleSessionId;
            OrganizationId = organizationId;
            RollingStockId = rollingStockId;
            // OccurredAt has no matching constructor parameter, so JSON deserialization through
            // this constructor stamps the moment of deserialization.
            OccurredAt = DateTime.UtcNow;
        }
    }
}
