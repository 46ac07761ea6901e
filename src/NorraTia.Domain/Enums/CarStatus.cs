namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a car in car forwarding.
/// </summary>
public enum CarStatus
{
    Available = 0,
    Staged = 1,
    Loaded = 2,
    BadOrder = 3
}
