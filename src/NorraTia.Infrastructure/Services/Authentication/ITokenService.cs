/*
 * Contract for issuing and refreshing a user's tokens, validating a token into a ClaimsPrincipal,
 * and revoking by user id rather than by token.
 */
using System.Security.Claims;
using NorraTia.Domain.Identity;

namespace NorraTia.Infrastructure.Services.Authentication;

public interface ITokenService
{
    Task<AuthenticationResponse> GenerateTokensAsync(ApplicationUser user);
    Task<AuthenticationResponse> RefreshTokenAsync(string refreshToken);
    Task RevokeTokenAsync(Guid userId);
    Task<ClaimsPrincipal> ValidateTokenAsync(string token);
}
