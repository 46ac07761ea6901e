/*
 * Immutable domain event that ThrottleSession.Create raises when a throttle session is first
 * acquired. It carries the session, organization and rolling stock ids given to the constructor.
 * OccurredAt is read from the UTC clock inside the constructor.
 */
using System;
using System.Text.Json.Serialization;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Triggered when a throttle session is acquired.
    /// </summary>
    public sealed class ThrottleSessionAcquiredEvent : IDomainEvent
    {
        public Guid ThrottleSessionId { get; }
        public Guid OrganizationId { get; }
        public Guid RollingStockId { get; }
        public DateTime OccurredAt { get; }

        [JsonConstructor]
        public ThrottleSessionAcquiredEvent(
            Guid throttleSessionId,
            Guid organizationId,
            Guid rollingStockId)
        {
            ThrottleSessionId = throttleSessionId;
            OrganizationId = organizationId;
            RollingStockId = rollingStockId;
            // OccurredAt has no constructor parameter, so rebuilding the event from JSON through
            // this constructor gives it the current time rather than a stored value.
            OccurredAt = DateTime.UtcNow;
        }
    }
}
