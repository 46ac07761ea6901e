/*
 * Issues, refreshes, revokes and validates JWT access tokens for application users.
 * GenerateTokensAsync builds identity, organisation and role claims, signs them with the
 * provider's key, rotates the stored refresh token and caches the new access token under
 * token_{userId}. ValidateTokenAsync accepts a token only if it passes signature, lifetime,
 * issuer, audience and algorithm checks and equals that cached value. As a result, a newer token
 * or a revocation invalidates the previous one. RefreshTokenAsync finds the user by refresh token
 * and reissues both tokens.
 */
using Azure.Security.KeyVault.Secrets;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services;
using NorraTia.Domain.Identity;
using NorraTia.Infrastructure.Security;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;

namespace NorraTia.Infrastructure.Services.Authentication;

/// <summary>
/// The response returned to clients; ExpiresIn is the access-token lifetime in seconds.
/// </summary>
public class AuthenticationResponse
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public int ExpiresIn { get; set; }
    public string TokenType { get; set; } = "Bearer";
    public string UserId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string OrganizationId { get; set; } = string.Empty;
}
public class TokenService : ITokenService
{
    private readonly IConfiguration _configuration;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IDistributedCache _cache;
    private readonly IOrganizationService _organizationService;
    private readonly IUserOrganizationService _userOrganizationService;
    private readonly ILogger<TokenService> _logger;
    private readonly IJwtSigningKeyProvider _signingKeyProvider;

    public TokenService(IConfiguration configuration, UserManager<ApplicationUser> userManager, IDistributedCache cache, IOrganizationService organizationService, IUserOrganizationService userOrganizationService, ILogger<TokenService> logger, IJwtSigningKeyProvider signingKeyProvider)
    {
        _configuration = configuration; _userManager = userManager; _cache = cache; _organizationService = organizationService; _userOrganizationService = userOrganizationService; _logger = logger; _signingKeyProvider = signingKeyProvider;
    }

    public async Task<AuthenticationResponse> GenerateTokensAsync(ApplicationUser user)
    {
        var claims = await BuildClaimsAsync(user);
        var signingCredentials = await _signingKeyProvider.GetSigningCredentialsAsync();
        // The 15-minute expiry matches the cache entry lifetime and the ExpiresIn of 900 seconds
        // (15 × 60) below. The issuer and audience defaults mirror those in JwtSigningKeyProvider.
        var tokenDescriptor = new SecurityTokenDescriptor { Subject = new ClaimsIdentity(claims), Expires = DateTime.UtcNow.AddMinutes(15), Issuer = _configuration["Jwt:Issuer"] ?? "https://auth.example", Audience = _configuration["Jwt:Audience"] ?? "norratia-api", SigningCredentials = signingCredentials };
        var tokenHandler = new JwtSecurityTokenHandler();
        var securityToken = tokenHandler.CreateToken(tokenDescriptor);
        var accessToken = tokenHandler.WriteToken(securityToken);
        // Each call replaces the stored refresh token, so a refresh token works once: after this
        // update the old value matches no user.
        var refreshToken = GenerateRefreshToken();
        user.RefreshToken = refreshToken; user.RefreshTokenExpiryTime = DateTime.UtcNow.AddDays(7);
        await _userManager.UpdateAsync(user);
        // Overwriting this entry makes the newest access token the only one ValidateTokenAsync
        // accepts, so an earlier token still within its lifetime is rejected.
        await _cache.SetStringAsync($"token_{user.Id}", accessToken, new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(15) });
        var orgId = await _userOrganizationService.GetPrimaryOrganizationIdAsync(user.Id);
        return new AuthenticationResponse { AccessToken = accessToken, RefreshToken = refreshToken, ExpiresIn = 900, TokenType = "Bearer", UserId = user.Id.ToString(), Email = user.Email ?? string.Empty, OrganizationId = orgId?.ToString() ?? string.Empty };
    }

    public async Task<AuthenticationResponse?> RefreshTokenAsync(string refreshToken)
    {
        // Empty input is rejected before the query and logged with the same message as an unknown
        // or expired token.
        if (string.IsNullOrEmpty(refreshToken))
        {
            _logger.LogWarning("Invalid or expired refresh token");
            return null;
        }
        var user = await _userManager.Users.FirstOrDefaultAsync(u => u.RefreshToken == refreshToken);
        // An expiry at or before the current UTC time counts as expired.
        if (user == null || user.RefreshTokenExpiryTime <= DateTime.UtcNow)
        {
            _logger.LogWarning("Invalid or expired refresh token");
            return null;
        }
        // Reissuing also rotates the refresh token and replaces the cached access token.
        return await GenerateTokensAsync(user);
    }

    public async Task RevokeTokenAsync(Guid userId)
    {
        // Removing the cache entry makes ValidateTokenAsync reject the current access token at
        // once, before it expires; clearing the stored refresh token stops further refreshes.
        await _cache.RemoveAsync($"token_{userId}");
        var user = await _userManager.FindByIdAsync(userId.ToString());
        if (user != null) { user.RefreshToken = null; user.RefreshTokenExpiryTime = null; await _userManager.UpdateAsync(user); }
    }

    public async Task<ClaimsPrincipal?> ValidateTokenAsync(string token)
    {
        try
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            // The credentials are fetched only for their algorithm name, which the header check
            // below compares against.
            var signingCredentials = await _signingKeyProvider.GetSigningCredentialsAsync();
            var validationParameters = await _signingKeyProvider.GetValidationParametersAsync();

            var principal = tokenHandler.ValidateToken(token, validationParameters, out var validatedToken);

            // The header alg must equal the configured algorithm, for example HS512 under
            // HMAC-SHA512, so a token carrying any other alg is refused even after ValidateToken
            // succeeds.
            if (validatedToken is JwtSecurityToken jwtToken
                && !string.Equals(jwtToken.Header.Alg, signingCredentials.Algorithm, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Rejected JWT with unexpected algorithm {Alg}. Expected {ExpectedAlg}.", jwtToken.Header.Alg, signingCredentials.Algorithm);
                return null;
            }
            var userId = principal.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            // A token without a NameIdentifier claim skips the cache comparison. Otherwise a
            // missing cache entry, whether expired or evicted, counts as revoked.
            if (!string.IsNullOrEmpty(userId)) { var cachedToken = await _cache.GetStringAsync($"token_{userId}"); if (cachedToken != token) { _logger.LogWarning("Token has been revoked for user {UserId}", userId); return null; } }
            return principal;
        }
        catch (Exception ex) { _logger.LogError(ex, "Token validation failed"); return null; }
    }

    /// <summary>
    /// Builds JWT claims including organization_id for tenant context resolution.
    /// </summary>
    private async Task<List<Claim>> BuildClaimsAsync(ApplicationUser user)
    {
        // With no primary organisation, the org claims are empty strings, the tier defaults to
        // Free and the status to Active.
        var primaryOrgId = await _userOrganizationService.GetPrimaryOrganizationIdAsync(user.Id);
        var org = primaryOrgId.HasValue
            ? await _organizationService.GetOrganizationAsync(primaryOrgId.Value)
            : null;

        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier,           user.Id.ToString()),
            new(ClaimTypes.Email,                    user.Email ?? string.Empty),
            new(ClaimTypes.Name,                     user.UserName ?? string.Empty),
            new("org_id",                            primaryOrgId?.ToString() ?? string.Empty),
            new("organization_id",                   primaryOrgId?.ToString() ?? string.Empty),
            new("org_name",                          org?.Name ?? string.Empty),
            new("subscription_tier",                 org?.ActiveSubscription?.PlanTier.ToString() ?? "Free"),
            new("subscription_status",               org?.ActiveSubscription?.Status ?? "Active"),
            new("waitlist_activated",                user.IsActivated.ToString()),
            new("mfa_enabled",                       user.IsMfaEnabled.ToString()),
            new("jti",                               Guid.NewGuid().ToString()),
            new("iat",                               DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString())
        };

        // Each Identity role becomes its own role claim.
        var roles = await _userManager.GetRolesAsync(user);
        claims.AddRange(roles.Select(role => new Claim(ClaimTypes.Role, role)));

        // Add org-specific role if tenant is resolved
        if (primaryOrgId.HasValue)
        {
            var members = await _organizationService.GetMembersAsync(primaryOrgId.Value);
            // The member list may be null; org_role is added only when the user appears in it.
            var member = members?.FirstOrDefault(m => m.UserId == user.Id);
            if (member != null)
                claims.Add(new Claim("org_role", member.Role.ToString()));
        }

        return claims;
    }

    private static string GenerateRefreshToken()
    {
        // 64 bytes from a cryptographic generator encode to an 88-character Base64 string.
        var randomNumber = new byte[64];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(randomNumber);
        return Convert.ToBase64String(randomNumber);
    }
}
