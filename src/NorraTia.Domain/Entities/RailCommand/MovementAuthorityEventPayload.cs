/*
 * A data-only payload for a movement-authority event, filled in through init-only properties.
 */
using System;
using System.Collections.Generic;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.Entities.RailCommand;

public sealed class MovementAuthorityEventPayload
{
    public Guid AuthorityId { get; init; }
    public Guid TrainId { get; init; }
    /// <summary>
    /// Starts empty, so the list is never null when an initializer leaves it out.
    /// </summary>
    public List<Guid> BlockOrder { get; init; } = new();
    public DetectionMode DetectionMode { get; init; }
    public AutomationLevel AutomationLevel { get; init; }
    public Guid? ReservedRouteId { get; init; }
    public Guid? BlockId { get; init; }
    public string? Reason { get; init; }

    public MovementAuthorityEventPayload()
    {
    }
}
