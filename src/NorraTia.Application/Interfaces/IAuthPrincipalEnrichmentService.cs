using System.Security.Claims;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Called on every request that survives JWT bearer validation, before the
/// request reaches a controller.
///
/// Why this exists:
///   The issued JWT carries only what the login credentials allow, but several
///   claims (organization id, organization name, role mapping, feature
///   permissions) live elsewhere and are not part of the login code path.
///   This service adds them to the validated principal.
///
/// Do NOT generate tokens from inside this method. If your enrichment logic
/// needs that, split it into a new interface instead.
/// </summary>
public interface IAuthPrincipalEnrichmentService
{
    /// <summary>
    /// Adds or replaces custom claims on the already-validated principal.
    /// Implementations should mutate the passed-in principal in place;
    /// ASP.NET Core will flow those changes into HttpContext.User for the
    /// duration of the request.
    /// </summary>
    /// <param name="principal">The validated user principal for this request.</param>
    /// <param name="displayName">The raw display name from the login response (may be null).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task EnrichPrincipalAsync(
        ClaimsPrincipal principal,
        string? displayName,
        CancellationToken cancellationToken = default);
}
