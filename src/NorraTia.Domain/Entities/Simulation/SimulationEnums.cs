/*
 * Enumerates simulated load event types, priorities and statuses, each numbered by declaration
 * order from 0.
 */
namespace NorraTia.Domain.Entities.Simulation
{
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
        DailyAdvancement,
        Delayed,
        BadOrder,
        Cancelled,
        HubPassed
    }

    /// <summary>
    /// Priority (1), HighPriority (6), Standard (10) and Expedited (11) are separate values, so
    /// number order does not rank urgency.
    /// </summary>
    public enum SimLoadPriority
    {
        Express,
        Priority,
        Manifest,
        Local,
        UnitTrain,
        Hazmat,
        HighPriority,
        Perishable,
        Time,
        Other,
        Standard,
        Expedited
    }

    public enum SimLoadStatus
    {
        Created,
        InTransit,
        AtHub,
        Delivered,
        Cancelled
    }
}
