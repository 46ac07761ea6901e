using NorraTia.Domain.Enums;

namespace NorraTia.Application.Common;

/// <summary>
/// Application-layer contract for refreshing a DPP platform access token via the platform's
/// OAuth2 refresh_token grant. Implemented in Infrastructure (HTTP + secret access); consumed
/// by the on-demand-expiry path in <c>DppTokenResolver</c> so Application never references
/// HttpClient, IConfiguration, or secret parsing directly.
///
/// The refresh hits the platform token endpoint with this app's client_id / client_secret
/// (read from secrets, by <c>TokenUrlsKey</c> / <c>ClientIdKey</c> / <c>ClientSecretKey</c> —
/// these are TENANT-AGNOSTIC app-level credentials, deliberately NOT derived from a
/// tenant-principal-scoped slotIndex, see §4.1/§4.3). No human is present at refresh time by
/// definition (the on-demand path fires inside <c>DppTokenResolver.ResolveAsync</c>), so user
/// consent is necessarily already complete here.
/// </summary>
public interface IDppOAuthTokenRefresher
{
    /// <summary>
    /// Takes the stored refresh token for one platform and returns the refresh outcome; no tenant
    /// or slot argument is passed, matching the app-level credentials it uses.
    /// </summary>
    Task<DppTokenRefreshResult> RefreshTokenAsync(
        DppPlatform platform,
        string refreshToken,
        CancellationToken cancellationToken = default);
}
