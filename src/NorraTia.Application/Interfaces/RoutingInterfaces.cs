/*
 * Immutable records carry routing data: routes currently locked and what they conflict with,
 * movements approaching the plant, route requests, OS passing reports and the outcome of setting a
 * route. TowerRouteSetResult offers two factories for its failure and conflict outcomes. Other
 * results are built with object initializers.
 */
using System;
using System.Collections.Generic;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.Interfaces
{
    public record LockedRouteInfo
    {
        public string RouteId { get; init; } = string.Empty;
        public string FromPoint { get; init; } = string.Empty;
        public string ToPoint { get; init; } = string.Empty;
        /// <summary>
        /// Unlike the other strings in this record, it has no initializer, so it is null unless a
        /// value is set.
        /// </summary>
        public string ForMovement { get; init; }
        public List<string> ConflictsWith { get; init; } = new();
    }

    public record PlantMovementInfo
    {
        public string Symbol { get; init; } = string.Empty;
        public MovementClass Class { get; init; }
        public string ApproachingFrom { get; init; } = string.Empty;
        public string RequestedRoute { get; init; } = string.Empty;
        public int MinutesToPlant { get; init; }
        public bool IsHolding { get; init; }
    }

    public record RouteRequest
    {
        public string MovementSymbol { get; init; } = string.Empty;
        public string FromPoint { get; init; } = string.Empty;
        public string ToPoint { get; init; } = string.Empty;
    }

    public record TowerRouteSetResult
    {
        public bool Success { get; init; }
        public string? ErrorMessage { get; init; }
        public bool RouteCleared { get; init; }
        public string RouteId { get; init; } = string.Empty;
        public bool ConflictDetected { get; init; }
        public string? ConflictingRouteId { get; init; }
        public PlantSignalAspect SignalAspectGiven { get; init; }
        public List<int> LeversThrown { get; init; } = new();
        public string Reasoning { get; init; } = string.Empty;
        public int CreditsCharged { get; init; }

        /// <summary>
        /// Only Success and ErrorMessage are set, so RouteCleared and ConflictDetected stay false,
        /// LeversThrown stays empty, CreditsCharged stays 0 and SignalAspectGiven keeps the enum's
        /// default value.
        /// </summary>
        public static TowerRouteSetResult Error(string message) =>
            new() { Success = false, ErrorMessage = message };

        /// <summary>
        /// Success is true while RouteCleared is false, so a caller must check RouteCleared or
        /// ConflictDetected, not Success alone, to learn whether the route was set. No levers or
        /// credits are recorded.
        /// </summary>
        public static TowerRouteSetResult Conflict(string routeId, string conflictingRouteId, string reasoning) =>
            new()
            {
                Success = true,
                RouteCleared = false,
                ConflictDetected = true,
                RouteId = routeId,
                ConflictingRouteId = conflictingRouteId,
                SignalAspectGiven = PlantSignalAspect.Stop,
                Reasoning = reasoning
            };
    }

    public record OsReportRequest
    {
        public string MovementSymbol { get; init; } = string.Empty;
        public DateTime PassedAt { get; init; }
        public string Direction { get; init; } = string.Empty;
        /// <summary>
        /// Defaults to true, so a report that omits it counts as on time.
        /// </summary>
        public bool OnTime { get; init; } = true;
    }
}
