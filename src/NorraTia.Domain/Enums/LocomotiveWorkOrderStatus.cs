namespace NorraTia.Domain.Enums;

/// <summary>
/// Work-order state of a locomotive; Malfunction is the terminal "Out of Order" state.
/// </summary>
public enum LocomotiveWorkOrderStatus
{
    InServiceReady = 0,
    Malfunction = 1
}
