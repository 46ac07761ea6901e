/*
 * An immutable record describing one movement of a group into a block, with its intent, time and
 * initiator. It also holds an optional duration, schedule step and notes, and Create is the
 * checked way to build one.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.Entities.RailCommand;

public sealed record MovementEventPayload
{
    public Guid GroupId { get; init; }
    public Guid BlockId { get; init; }
    public MovementIntent Intent { get; init; }
    public DateTime Timestamp { get; init; }
    public int? DurationSec { get; init; }
    public MovementInitiator InitiatedBy { get; init; }
    public Guid? ScheduleStepId { get; init; }
    public string? Notes { get; init; }

    /// <summary>
    /// The duration and notes bounds are applied only on this path; the public init-only properties
    /// can also be set directly by an object initializer.
    /// </summary>
    public static MovementEventPayload Create(
        Guid groupId,
        Guid blockId,
        MovementIntent intent,
        DateTime timestamp,
        MovementInitiator initiatedBy,
        int? durationSec = null,
        Guid? scheduleStepId = null,
        string? notes = null)
    {
        // Null and zero pass, while -1 throws with the rejected value attached.
        if (durationSec.HasValue && durationSec.Value < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(durationSec),
                durationSec,
                "DurationSec must be non-negative.");
        }

        // Null and exactly 1000 characters pass, while 1001 characters throw.
        if (notes is { Length: > 1000 })
        {
            throw new ArgumentException("Notes max 1000 chars.", nameof(notes));
        }

        return new MovementEventPayload
        {
            GroupId = groupId,
            BlockId = blockId,
            Intent = intent,
            Timestamp = timestamp,
            DurationSec = durationSec,
            InitiatedBy = initiatedBy,
            ScheduleStepId = scheduleStepId,
            Notes = notes
        };
    }
}
