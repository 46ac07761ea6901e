namespace NorraTia.Domain.Entities.Simulation
{
    /// <summary>
    /// Created is the default value 0.
    /// </summary>
    public enum SimLoadEventType
    {
        Created,
        Loaded,
        Departed,
        ArrivedAtHub,
        Classified,
        Interchanged,
        Inspected,
        ArrivedAtDestination,
        Delivered,
        /// <summary>
        /// Per-day step.
        /// </summary>
        DailyAdvancement,
        Delayed,
        BadOrder,
        /// <summary>
        /// End event.
        /// </summary>
        Cancelled
    }

    /// <summary>
    /// Express sorts first as value 0.
    /// </summary>
    public enum SimLoadPriority
    {
        Express,
        Priority,
        Manifest,
        Local,
        /// <summary>
        /// UnitTrain sits in the slot where WaybillPriority has Low.
        /// </summary>
        UnitTrain
    }

    /// <summary>
    /// Created is the default value 0.
    /// </summary>
    public enum SimLoadStatus
    {
        Created,
        InTransit,
        AtHub,
        Delivered,
        /// <summary>
        /// End state.
        /// </summary>
        Cancelled
    }
}
