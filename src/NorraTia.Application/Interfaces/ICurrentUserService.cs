using System.Security.Claims;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Provides access to current authenticated user information
/// </summary>
public interface ICurrentUserService
{
    /// <summary>
    /// Current user's ID (Guid.Empty if not authenticated)
    /// </summary>
    Guid UserId { get; }

    /// <summary>
    /// Current user's email (null if not authenticated)
    /// </summary>
    string? Email { get; }

    /// <summary>
    /// Current user's display name (null if not authenticated)
    /// </summary>
    string? DisplayName { get; }

    /// <summary>
    /// Current user's avatar URL (null if not available)
    /// </summary>
    string? AvatarUrl { get; }

    /// <summary>
    /// Whether user is authenticated
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>
    /// Current user's organization ID (Guid.Empty if not authenticated)
    /// </summary>
    Guid OrganizationId { get; }

    /// <summary>
    /// Current user's roles (empty if not authenticated)
    /// </summary>
    IEnumerable<string> Roles { get; }

    /// <summary>
    /// Check if user has a specific role
    /// </summary>
    bool IsInRole(string role);

    /// <summary>
    /// Get a claim value by type
    /// </summary>
    string? GetClaim(string claimType);

    /// <summary>
    /// Get all claims
    /// </summary>
    IEnumerable<Claim> GetAllClaims();

    /// <summary>
    /// Get current user ID (throws if not authenticated)
    /// </summary>
    Guid GetUserId();

    /// <summary>
    /// Get current user ID only if the principal has a readable NameIdentifier claim;
    /// returns null when the principal is null, unauthenticated, or the claim is missing
    /// or not a valid GUID. Never throws.
    /// </summary>
    System.Threading.Tasks.Task<Guid?> GetUserIdAsync();

    /// <summary>
    /// Get current user principal
    /// </summary>
    ClaimsPrincipal GetUser();

    /// <summary>
    /// Set the current user principal (used for background tasks impersonating a user)
    /// </summary>
    void SetUser(ClaimsPrincipal user);
}
