namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// State of a locomotive order; Approved, Running and InEffect consume capacity.
/// </summary>
public enum OrderStatus
{
    Approved = 0,
    Running = 1,
    InEffect = 2,
    Delivered = 3,
    Cancelled = 4
}
