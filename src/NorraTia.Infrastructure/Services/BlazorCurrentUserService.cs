/*
 * Resolves the current user's identity and profile values from claims for Blazor server code. A
 * principal set through SetUser takes priority while it is authenticated. Otherwise the current
 * HTTP request's user is used, and when there is no HTTP context the stored principal is returned,
 * which starts out anonymous. Each property takes the first claim found from a list of alternate
 * claim types, and returns Guid.Empty, an empty string or null when no claim matches or its value
 * does not parse.
 */
using Microsoft.AspNetCore.Http;
using NorraTia.Application.Interfaces;
using System.Security.Claims;

namespace NorraTia.Infrastructure.Services;

public class BlazorCurrentUserService : ICurrentUserService
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    // Server-side (Blazor interactive) user.
    // This takes priority over HttpContext because the circuit outlives the first HTTP request.
    private ClaimsPrincipal _currentUser = new(new ClaimsIdentity());

    public BlazorCurrentUserService(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    // Prefer explicitly-set server-side user (interactive circuit), fall back to HttpContext.
    private ClaimsPrincipal EffectiveUser => _currentUser.Identity?.IsAuthenticated == true
        ? _currentUser
        : _httpContextAccessor.HttpContext?.User ?? _currentUser;

    public ClaimsPrincipal GetUser() => EffectiveUser;

    public void SetUser(ClaimsPrincipal user)
    {
        // The stored principal is replaced only when a different instance is passed in.
        if (!ReferenceEquals(_currentUser, user))
        {
            _currentUser = user;
        }
    }

    public Guid OrganizationId
    {
        get
        {
            var user = EffectiveUser;
            // The first claim found wins, so an org_id claim that is not a GUID gives Guid.Empty
            // even when organization_id holds a valid value.
            var orgClaim = user.FindFirst("org_id") ?? user.FindFirst("organization_id");
            if (orgClaim != null && Guid.TryParse(orgClaim.Value, out var orgId))
            {
                return orgId;
            }
            return Guid.Empty;
        }
    }

    public Guid UserId
    {
        get
        {
            var user = EffectiveUser;
            // As with the organization id, the first claim found is the only one parsed, and later
            // claim types are not tried when it fails to parse.
            var idClaim = user.FindFirst("user_id") 
                       ?? user.FindFirst("sub") 
                       ?? user.FindFirst(ClaimTypes.NameIdentifier);
            
            if (idClaim != null && Guid.TryParse(idClaim.Value, out var id))
            {
                return id;
            }
            return Guid.Empty;
        }
    }

    public string Email
    {
        get
        {
            var user = EffectiveUser;
            var emailClaim = user.FindFirst(ClaimTypes.Email) 
                          ?? user.FindFirst("email");
            return emailClaim?.Value ?? string.Empty;
        }
    }

    public string DisplayName
    {
        get
        {
            var user = EffectiveUser;
            var nameClaim = user.FindFirst(ClaimTypes.Name)
                         ?? user.FindFirst("name")
                         ?? user.FindFirst("display_name");
            
            if (!string.IsNullOrEmpty(nameClaim?.Value))
            {
                return nameClaim.Value;
            }
            
            // With no name claims and no email claim, the result is "User".
            return string.IsNullOrEmpty(Email) ? "User" : Email;
        }
    }

    public string? AvatarUrl
    {
        get
        {
            var user = EffectiveUser;
            var avatarClaim = user.FindFirst("avatar_url") 
                           ?? user.FindFirst("picture")
                           ?? user.FindFirst("profile_image_url");
            return avatarClaim?.Value;
        }
    }

    /// <summary>
    /// The default anonymous identity has no authentication type, so this is false until an
    /// authenticated principal is available.
    /// </summary>
    public bool IsAuthenticated => EffectiveUser.Identity?.IsAuthenticated ?? false;

    public IEnumerable<string> Roles
    {
        get
        {
            var user = EffectiveUser;
            // The principal is captured when the property is read, but the query runs only when
            // the result is enumerated.
            return user.Claims
                .Where(c => c.Type == ClaimTypes.Role || c.Type == "role")
                .Select(c => c.Value);
        }
    }

    /// <summary>
    /// IsInRole uses each identity's configured role claim type. It can therefore disagree with
    /// Roles, which matches both ClaimTypes.Role and "role".
    /// </summary>
    public bool IsInRole(string role) => EffectiveUser.IsInRole(role);

    public string? GetClaim(string claimType) => EffectiveUser.FindFirst(claimType)?.Value;

    public IEnumerable<Claim> GetAllClaims() => EffectiveUser.Claims;

    // Additional interface methods required by ICurrentUserService
    public Guid GetUserId() => UserId;

    /// <summary>
    /// Uses the same claim lookup as UserId but returns null instead of Guid.Empty when nothing is
    /// found. It completes without real asynchronous work.
    /// </summary>
    public async Task<Guid?> GetUserIdAsync()
    {
        await Task.CompletedTask;
        var user = EffectiveUser;
        var idClaim = user.FindFirst("user_id") 
                   ?? user.FindFirst("sub") 
                   ?? user.FindFirst(ClaimTypes.NameIdentifier);
        
        if (idClaim != null && Guid.TryParse(idClaim.Value, out var id))
        {
            return id;
        }
        return null;
    }
}
