using NorraTia.Domain.Enums.RailCommand;
using System.Collections.Generic;

namespace NorraTia.Application.RailCommand.CellRendering
{
    /// <summary>
    /// Spans default to one cell by one cell, and the block name, train names and markers default
    /// to null when the cell has none.
    /// </summary>
    public record CellRenderContext(
        SwitchboardDisplayMode Mode,
        bool IsSelected,
        bool IsHovered,
        // Turnout
        TurnoutPosition? TurnoutState,
        // Signal
        SignalAspect? SignalAspect,
        // Block
        BlockOccupancy? BlockOccupancy,
        // Control
        ControlState? ControlState,
        // Number
        string? DisplayValue,
        // Gate
        GatePosition? GatePosition,
        int CellSize,
        // Span
        int SpanWidth = 1,
        int SpanHeight = 1,
        string? BlockName = null,
        string? OccupyingTrainName = null,
        // Block adjacency markers
        IReadOnlyList<BlockMarkerRenderInfo>? BlockMarkers = null,
        // Block reservation
        string? ReservedTrainName = null,
        string? ReservedDirection = null)
    {
        /// <summary>
        /// Simulate, Live and the live surfaces (Operating, Operational, Command, MultiCommand,
        /// AllSystems) count as operate modes. Edit, Test and the editor views are non-operate.
        /// </summary>
        public bool IsOperateMode => Mode is SwitchboardDisplayMode.Simulate or SwitchboardDisplayMode.Live
            or SwitchboardDisplayMode.Operating or SwitchboardDisplayMode.Operational or SwitchboardDisplayMode.Command
            or SwitchboardDisplayMode.MultiCommand or SwitchboardDisplayMode.AllSystems;
        /// <summary>
        /// Reservation depends on the train name alone. ReservedDirection plays no part in it.
        /// </summary>
        public bool IsReserved => ReservedTrainName is not null;
        /// <summary>
        /// A null occupancy counts as not occupied, so a cell with no block data derives Clear (or
        /// Reserved when a train name is set).
        /// </summary>
        public bool IsOccupied => BlockOccupancy == Domain.Enums.RailCommand.BlockOccupancy.Occupied;

        /// <summary>
        /// Block display state derived from reservation and occupancy.
        /// Four states only, so display truth is kept in one place.
        /// </summary>
        public BlockDisplayState DisplayState => (IsReserved, IsOccupied) switch
        {
            (false, false) => BlockDisplayState.Clear,
            (true, false)  => BlockDisplayState.Reserved,
            (false, true)  => BlockDisplayState.GhostOccupied,
            (true, true)   => BlockDisplayState.Confirmed,
        };

        /// <summary>Blank edit-mode cell at the given pixel size.</summary>
        public static CellRenderContext EditDefault(int cellSize) => new(Mode: SwitchboardDisplayMode.Edit, IsSelected: false, IsHovered: false, TurnoutState: null, SignalAspect: null, BlockOccupancy: null, ControlState: null, DisplayValue: null, GatePosition: null, CellSize: cellSize);
    }

    /// <summary>
    /// Resolved geometry role of a drawn cell segment.
    /// </summary>
    public enum GeometryRole
    {
        RailOuter,
        RailInner,
        Tie,
        Bumper,
        EndDot,
        Unknown,
        Frog,
        KissingOuter,
        Branch,
        BranchOuter,
        PointRail
    }

    /// <summary>
    /// Role-level visual variant. Turnout side is already encoded
    /// in the role.
    /// </summary>
    public enum RoleVariant
    {
        Normal,
        Occupied,
        // Per-segment turnout variants.
        Active,
        Inactive,
        Configure,
        // Turnout point marks.
        PointClear,
        PointCaution,
        PointIdle
    }

    /// <summary>
    /// Block display state.
    /// Four states only — reservation and occupancy, nothing else.
    /// </summary>
    public enum BlockDisplayState
    {
        /// <summary>Neither reserved nor occupied.</summary>
        Clear,
        /// <summary>Reserved, not occupied.</summary>
        Reserved,
        /// <summary>Occupied, not reserved.</summary>
        GhostOccupied,
        /// <summary>Reserved and occupied.</summary>
        Confirmed
    }

    /// <summary>
    /// Pointer interaction mode for the schematic editor.
    /// </summary>
    public enum SchematicEditorMode { Select, Draw, Pan }

    /// <summary>
    /// Display mode of the switchboard.
    /// </summary>
    public enum SwitchboardDisplayMode
    {
        /// <summary>
        /// IsOperateMode names its operate modes explicitly, so any mode added here stays
        /// non-operate until it is listed there too.
        /// </summary>
        Edit,
        Test,
        Simulate,
        Live,
        // Editor views.
        Abstract,
        Physical,
        Schematic,
        Plain,
        Codes,
        Relay,
        // Live CTC, yard and operating surfaces.
        Operating,
        Operational,
        Command,
        MultiCommand,
        AllSystems
    }
}
