namespace NorraTia.Application.Interfaces
{
    /// <summary>
    /// Observer for block-ledger transitions produced by
    /// <see cref="IBlockPhysicsService.UpdateTrainPositions"/>. Implementations react to
    /// physics-driven block changes (e.g. firing a block-contact callback to all GPI
    /// controllers so their filter models advance synchronously).
    ///
    /// Registered as a collection via <see cref="TransitionObserverExtensions.AddBlockTransitionObserver{TImpl}"/>;
    /// <see cref="IBlockPhysicsService"/> iterates the collection at the end of every
    /// UpdateTrainPositions call. Observer exceptions are caught + logged so a single
    /// misbehaving observer cannot break physics updates.
    ///
    /// Design note: callbacks are synchronous.
    /// </summary>
    public interface IBlockTransitionObserver
    {
        /// <summary>
        /// Called at the end of every UpdateTrainPositions call. It is synchronous, so slow work
        /// here delays the physics update. The previous block is null when the train had no earlier
        /// block.
        /// </summary>
        void OnBlockTransition(
            Guid layoutId,
            Guid trainId,
            string? previousBlockId,
            string newBlockId,
            int speedStep,
            bool isForward,
            DateTime timestampUtc);

        /// <summary>
        /// Exceptions are caught and logged by the caller, so they do not stop other observers or
        /// the physics update.
        /// </summary>
        void OnTrainStopped(
            Guid layoutId,
            Guid trainId,
            string blockId,
            float positionInBlock,
            int lastSpeedStep,
            bool isForward,
            DateTime timestampUtc);
    }
}
