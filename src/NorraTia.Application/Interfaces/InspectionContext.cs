/*
 * Carries the inputs for one inspection as an init-only record: the layout and era, the game
 * clock, weather, yard and train symbol, the cars to inspect, and whether the train is departing
 * or arriving.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces
{

    /// <summary>
    /// Context about the current inspection
    /// </summary>
    public record InspectionContext
    {
        public Guid LayoutId { get; init; }
        public RailroadEra Era { get; init; }
        public DateTime GameTime { get; init; }
        public string Weather { get; init; }
        public string YardName { get; init; } = string.Empty;
        public string TrainSymbol { get; init; } = string.Empty;
        /// <summary>
        /// Starts empty, so callers can enumerate Cars without a null check when none are supplied.
        /// </summary>
        public List<NpcCarForInspection> Cars { get; init; } = new();
        public bool IsPreDeparture { get; init; }
        public bool IsInbound { get; init; }
    }
}
