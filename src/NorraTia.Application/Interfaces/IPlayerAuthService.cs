namespace NorraTia.Application.Interfaces;

/// <summary>
/// Device-code sign-in for the player: the code pair handed out at start
/// and the outcome of polling for it.
/// </summary>
public record PlayerDeviceCodeStartResult(
    string DeviceCode,
    string UserCode,
    int ExpiresInSeconds,
    int IntervalSeconds);

/// <summary>
/// UserId is nullable, so it can be absent when the status carries no signed-in user.
/// </summary>
public record PlayerDevicePollResult(
    DeviceCodeStatus Status,
    Guid? UserId = null);
