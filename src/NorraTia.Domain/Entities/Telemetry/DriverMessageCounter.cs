/*
 * Builds a per-message-type count linked to a usage event through EventId. The direction is
 * limited to tx or rx and the count must be above zero; Create throws on anything else.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraTia.Domain.Entities.Telemetry;

/// <summary>
/// Per-message-type counter sidecar for a DriverUsageEvent. Multiple counters
/// per event (one per StationMessage type that the driver uses heavily).
/// </summary>
public sealed class DriverMessageCounter
{
    public Guid EventId { get; private set; }
    public string MessageCode { get; private set; } = null!;
    public string Direction { get; private set; } = null!;            // tx | rx
    public int Count { get; private set; }                            // strictly positive

    public static readonly IReadOnlyList<string> AllowedDirections = new[] { "tx", "rx" };

    private DriverMessageCounter() { }

    public static DriverMessageCounter Create(
        Guid eventId,
        string messageCode,
        string direction,
        int count)
    {
        if (string.IsNullOrWhiteSpace(messageCode))
            throw new ArgumentException("messageCode is required", nameof(messageCode));
        if (!AllowedDirections.Contains(direction))
            throw new ArgumentException($"direction must be one of: {string.Join(", ", AllowedDirections)}", nameof(direction));
        // Zero is rejected as well as negatives, so a message type with no traffic should get no
        // counter row at all.
        if (count <= 0)
            throw new ArgumentOutOfRangeException(nameof(count), "count must be > 0");
        return new DriverMessageCounter
        {
            EventId = eventId,
            MessageCode = messageCode,
            Direction = direction,
            Count = count,
        };
    }
}
