using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.Services;

/// <summary>What a BLE assignment write needs to know.</summary>
public sealed record CrewAssignRequest(
    Guid CrewMemberId,
    Guid TrainId,
    int DccAddress,
    CrewRole Role);

/// <summary>
/// Explicit result for crew BLE writes. Replaces the ambiguous
/// <c>object?</c>-or-<c>null</c> return that callers had to cast
/// (<see cref="BleCommandScannerService.PickReadyTargetAsync"/>).
/// </summary>
public sealed record CrewWriteResult(bool Success, string? Error)
{
    /// <summary>
    /// Success always pairs with a null Error, so callers can branch on Success alone.
    /// </summary>
    public static CrewWriteResult Ok() => new(true, null);

    /// <summary>
    /// Failure keeps whatever message it is given.
    /// </summary>
    public static CrewWriteResult Fail(string error) => new(false, error);
}
