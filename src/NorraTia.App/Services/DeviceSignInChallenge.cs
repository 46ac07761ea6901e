namespace NorraTia.App.Services;

/// <summary>
/// Device sign-in challenge: the short code to type, the URL to type it
/// into, and the polling interval and expiry in seconds.
/// </summary>
public sealed record DeviceSignInChallenge(
    string UserCode,
    string VerificationUri,
    string VerificationUriComplete,
    int IntervalSeconds,
    int ExpiresInSeconds);
