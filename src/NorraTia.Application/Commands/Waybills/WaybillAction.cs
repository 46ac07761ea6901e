namespace NorraTia.Application.Commands.Waybills;

/// <summary>
/// Action to perform on a waybill workflow
/// </summary>
public enum WaybillAction
{
    /// <summary>
    /// Mark waybill as in transit (waybill prepared → in transit)
    /// </summary>
    MarkInTransit,

    /// <summary>
    /// Mark waybill as delivered (in transit → delivered)
    /// </summary>
    MarkDelivered,

    /// <summary>
    /// Complete waybill cycle (delivered → empty)
    /// </summary>
    CompleteCycle,

    /// <summary>
    /// Cancel waybill
    /// </summary>
    Cancel
}
