using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>
/// Authentication surface consumed by the rich-desktop login screen.
/// </summary>
public interface IAuthService
{
    /// <summary>True once sign-in has completed and an org has been chosen.</summary>
    bool IsSignedIn { get; }

    /// <summary>Signed-in user's display name; empty until sign-in completes.</summary>
    string DisplayName { get; }

    /// <summary>Selected organization name; empty until one is chosen.</summary>
    string OrganizationName { get; }

    /// <summary>Sign in with the classic flow (web + email + password → JWT).</summary>
    Task<AuthResult> SignInAsync(string baseUrl, string email, string password, CancellationToken cancellationToken = default);

    /// <summary>
    /// Begin OAuth2 device-code sign-in (RFC 8628). Returns the user code to
    /// display and the verification URI the user opens in a browser.
    /// </summary>
    Task<DeviceSignInChallenge?> BeginDeviceSignInAsync(string baseUrl, CancellationToken cancellationToken = default);

    /// <summary>Complete a pending device-code sign-in after the user approves.</summary>
    Task<AuthResult> CompleteDeviceSignInAsync(CancellationToken cancellationToken = default);

    /// <summary>Open a verification URI / browser-sponsored path in the default browser.</summary>
    Task OpenExternalAsync(string uri);

    /// <summary>
    /// Silent cold-start restore (refresh cookie + /me). Returns true when a
    /// usable session exists without the user typing their password.
    /// </summary>
    Task<bool> RestoreAsync(CancellationToken cancellationToken = default);

    /// <summary>Clear the session (local + server logout).</summary>
    Task SignOutAsync(CancellationToken cancellationToken = default);
}
