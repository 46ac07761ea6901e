/*
 * Contract for exchanging an OAuth authorization code for tokens and refreshing tokens for a given
 * DppPlatform. One exchange overload takes a client id and secret from the caller; the other omits
 * them.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Dpp;

public interface IDppTokenExchangeService
{
    Task<OAuthTokenResult> ExchangeCodeForTokensAsync(
        DppPlatform platform,
        string code,
        string redirectUri,
        CancellationToken cancellationToken = default);

    Task<OAuthTokenResult> ExchangeCodeForTokensAsync(
        DppPlatform platform,
        string code,
        string redirectUri,
        string clientId,
        string clientSecret,
        CancellationToken cancellationToken = default);

    Task<OAuthTokenResult> RefreshTokenAsync(
        DppPlatform platform,
        string refreshToken,
        CancellationToken cancellationToken = default);
}
