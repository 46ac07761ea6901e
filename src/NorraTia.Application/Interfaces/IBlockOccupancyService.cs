namespace NorraTia.Application.Interfaces
{
    /// <summary>
    /// Thin alias interface so consumers can request occupancy state
    /// without taking a dependency on the full <see cref="IBlockPhysicsService"/>
    /// surface. Shares its implementation (single source of truth).
    ///
    /// Use this interface in new code (SignalService, TrackCircuitService,
    /// InterlockingLogicSolver, PowerService). Existing Layout/Fleet code continues
    /// to inject <see cref="IBlockPhysicsService"/> — no breaking change required.
    /// </summary>
    public interface IBlockOccupancyService
    {
        /// <summary>
        /// Returns null when the layout holds no occupancy record for the block.
        /// </summary>
        BlockOccupancyInfo? GetBlockOccupancy(Guid layoutId, string blockId);

        IReadOnlyList<BlockOccupancyInfo> GetAllBlockOccupancy(Guid layoutId);

        bool IsBlockOccupied(Guid layoutId, string blockId);

        Guid? GetTrainInBlock(Guid layoutId, string blockId);

        IReadOnlyList<string> GetOccupiedBlockIds(Guid layoutId);

        /// <summary>
        /// Sensor reports feed the same state the physics service uses, since the implementation is
        /// shared.
        /// </summary>
        void ReportPhysicalOccupancy(Guid layoutId, string blockId, bool isOccupied, Guid? trainId = null);

        /// <summary>
        /// The raw sensor value is passed as a string.
        /// </summary>
        void ReportSensorValue(Guid layoutId, string blockId, string sensorValue);

        BlockApproachState GetApproachState(Guid layoutId, string blockId);

        IReadOnlyList<BlockReservationInfo> GetBlockReservations(Guid layoutId);

        /// <summary>
        /// A snapshot is taken per layout and restored per layout.
        /// </summary>
        BlockOccupancySnapshot GetSnapshot(Guid layoutId);

        /// <summary>
        /// Restoring replaces the layout's current occupancy with the snapshot.
        /// </summary>
        void RestoreFromSnapshot(Guid layoutId, BlockOccupancySnapshot snapshot);
    }
}
