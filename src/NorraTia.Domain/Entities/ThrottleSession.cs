using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NorraTia.Domain.Enums.Hardware;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Tenant-scoped throttle session tracking active control of a locomotive.
    /// </summary>
    public sealed class ThrottleSession : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        public Guid RollingStockId { get; private set; }

        public RollingStock RollingStock { get; private set; } = null!;

        /// <summary>Current speed setting (0-128). Zero after release.</summary>
        public int? CurrentSpeed { get; private set; }

        /// <summary>Current direction (e.g. Forward, Reverse, or Stopped after release).</summary>
        public string? CurrentDirection { get; private set; }

        /// <summary>Active DCC functions (serialized JSON dictionary).</summary>
        public string? CurrentFunctionStates { get; private set; }

        /// <summary>When the throttle was acquired.</summary>
        public DateTime? ThrottleAcquiredAt { get; private set; }

        /// <summary>User ID who acquired the throttle.</summary>
        public string? ThrottleAcquiredBy { get; private set; }

        /// <summary>Last successful command timestamp.</summary>
        public DateTime? LastThrottleCommandAt { get; private set; }

        /// <summary>
        /// For EF Core and JSON deserialization —
        /// construct via Create().
        /// </summary>
        [System.Text.Json.Serialization.JsonConstructor]
        public ThrottleSession() { }

        /// <summary>
        /// Creates a new throttle session acquisition.
        /// Triggers ThrottleSessionAcquiredEvent.
        /// </summary>
        public static ThrottleSession Create(
            Guid rollingStockId,
            Guid organizationId,
            string acquiredBy,
            DateTime timestamp)
        {
            // Only the locomotive id and the holder are checked; an empty organization id is
            // accepted as given.
            if (rollingStockId == Guid.Empty)
                throw new ArgumentException("RollingStockId cannot be empty", nameof(rollingStockId));
            if (string.IsNullOrWhiteSpace(acquiredBy))
                throw new ArgumentException("AcquiredBy is required", nameof(acquiredBy));

            var session = new ThrottleSession
            {
                RollingStockId = rollingStockId,
                OrganizationId = organizationId,
                ThrottleAcquiredBy = acquiredBy,
                ThrottleAcquiredAt = timestamp,
                CreatedAt = timestamp
            };

            // session.Id is read here, so the event carries whatever Id BaseEntity assigned at
            // construction; no save has happened yet.
            session.AddDomainEvent(new ThrottleSessionAcquiredEvent(
                session.Id, organizationId, rollingStockId));

            return session;
        }

        /// <summary>
        /// Acquires the throttle for the given user, replacing any previous holder.
        /// </summary>
        public void AcquireThrottle(string acquiredBy, DateTime timestamp)
        {
            // Any non-blank user replaces the current holder; there is no check that the throttle
            // is free or already held by this user.
            if (string.IsNullOrWhiteSpace(acquiredBy))
                throw new ArgumentException("AcquiredBy is required", nameof(acquiredBy));

            ThrottleAcquiredBy = acquiredBy;
            ThrottleAcquiredAt = timestamp;
            UpdatedAt = timestamp;
        }

        /// <summary>
        /// Updates throttle state after a successful command.
        /// Speed must be 0-128.
        /// Direction must be one of the stored throttle direction values.
        /// </summary>
        public void UpdateThrottleState(int speed, string direction, DateTime timestamp)
        {
            // RCN-212: Speed step values range from 0 (zero) to 128
            if (speed < 0 || speed > 128)
                throw new ArgumentOutOfRangeException(
                    nameof(speed), "Speed must be between 0 and 128");

            // Matching ignores case, but the direction is stored exactly as passed, so "forward"
            // and "Forward" may both be stored.
            if (!ThrottleDirections.StoredValues.Contains(direction, StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException(
                    $"Direction must be one of: {string.Join(", ", ThrottleDirections.StoredValues)}",
                    nameof(direction));

            CurrentSpeed = speed;
            CurrentDirection = direction;
            LastThrottleCommandAt = timestamp;
            UpdatedAt = timestamp;
        }

        /// <summary>
        /// Updates a single function state in the serialized dictionary.
        /// Function number must be 0-68 per RCN-212 spec.
        /// </summary>
        public void UpdateFunctionState(int functionNumber, bool isOn, DateTime timestamp)
        {
            // RCN-212: Function numbers range from 0 to 68
            if (functionNumber < 0 || functionNumber > 68)
                throw new ArgumentOutOfRangeException(
                    nameof(functionNumber), "Function number must be between 0 and 68 per RCN-212");

            // An empty string or a JSON "null" both start from an empty dictionary. Malformed JSON
            // throws before any state is changed.
            var states = !string.IsNullOrEmpty(CurrentFunctionStates)
                ? JsonSerializer.Deserialize<Dictionary<string, bool>>(CurrentFunctionStates) 
                    ?? new()
                : new Dictionary<string, bool>();

            // Keys are decimal strings, so function 5 is stored as {"5":true}; turning it off
            // keeps the key with false rather than removing it.
            states[functionNumber.ToString()] = isOn;
            CurrentFunctionStates = JsonSerializer.Serialize(states);
            LastThrottleCommandAt = timestamp;
            UpdatedAt = timestamp;
        }

        /// <summary>
        /// Releases the throttle (sets speed to 0, clears acquisition).
        /// Raises ThrottleSessionReleasedEvent.
        /// </summary>
        public void Release(DateTime timestamp)
        {
            // LastThrottleCommandAt and the function states are kept, so a later holder sees the
            // old function map until it is updated.
            ThrottleAcquiredBy = null;
            ThrottleAcquiredAt = null;
            CurrentSpeed = 0;
            // "Stopped" is written directly without the StoredValues check that
            // UpdateThrottleState applies.
            CurrentDirection = "Stopped";
            UpdatedAt = timestamp;

            // Release is not guarded, so calling it twice raises two released events.
            AddDomainEvent(new ThrottleSessionReleasedEvent(
                Id, OrganizationId, RollingStockId));
        }
    }
}
