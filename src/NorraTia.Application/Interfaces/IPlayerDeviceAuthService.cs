namespace NorraTia.Application.Interfaces;

/// <summary>
/// OAuth 2.0 device-authorization grant (RFC 8628).
///
/// Flow: a headset calls Start() and gets back a pair of codes. It shows the human
/// code on screen while it polls Poll(deviceCode). The player signs in on the web,
/// and confirms the code; the next poll then returns the tokens. No account
/// credential ever has to be entered on the headset.
/// </summary>
public interface IPlayerDeviceAuthService
{
    /// <summary>Begin an authorisation.</summary>
    PlayerDeviceCodeStartResult Start(string deviceName);

    /// <summary>
    /// Attach a signed-in user to a pending authorisation.
    ///
    /// False is deliberately vague for every failure mode (unknown code, already
    /// claimed, expired): a caller enumerating codes learns only that the request
    /// failed.
    /// </summary>
    bool Authorize(string userCode, Guid userId);

    /// <summary>
    /// Anonymous on purpose. The device code is the credential for exactly one
    /// pending authorisation; a headset has no account to present.
    /// </summary>
    PlayerDevicePollResult Poll(string deviceCode);
}
