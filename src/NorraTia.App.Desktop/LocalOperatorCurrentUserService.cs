using System.Security.Claims;
using System.Security.Principal;
using NorraTia.Application.Interfaces;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Seat-0 observer identity for the single-window Desktop operator host. It satisfies the
/// Application read-query seam (<see cref="ICurrentUserService"/>) without JWT/OpenIddict/login,
/// for the in-process path.
/// </summary>
internal sealed class LocalOperatorCurrentUserService : ICurrentUserService
{
    /// <summary>Internal dev bootstrap: the dev organization id ("F6171727-CCB9-4526-84FE-8A69BFBF0EFE").</summary>
    internal static readonly Guid DevOrganizationId = Guid.Parse("F6171727-CCB9-4526-84FE-8A69BFBF0EFE");

    /// <summary>Stable local operator id — a single well-known constant stands in for an
    /// authenticated principal ("0A5C9D2E-3B6F-4C71-9E84-1D2F3A4B5C6D").</summary>
    internal static readonly Guid LocalUserId = Guid.Parse("0A5C9D2E-3B6F-4C71-9E84-1D2F3A4B5C6D");

    // Roles granted to the local operator seat.
    private static readonly string[] OperatorRoles =
        { "Operator", "Dispatcher", "Admin", "Ceo", "Cfo", "Coo", "Cco", "VpTransportation", "VpEngineering", "VpMechanical", "MowForeman", "Trainmaster", "Yardmaster", "Conductor", "Engineer" };

    /// <summary>
    /// The principal is built once and shared, so every caller gets the same instance and the same
    /// claims.
    /// </summary>
    private static readonly ClaimsPrincipal LocalPrincipal = BuildLocalPrincipal();

    public Guid UserId => LocalUserId;

    // Single-org dev bootstrap.
    public Guid OrganizationId => DevOrganizationId;
    public string? Email => "operator@railcommand.local";
    public string? DisplayName => "Local Operator";
    public string? AvatarUrl => null;
    /// <summary>
    /// IsAuthenticated is always true, so read queries never see an anonymous user on this path.
    /// </summary>
    public bool IsAuthenticated => true;
    public IEnumerable<string> Roles => OperatorRoles;

    /// <summary>
    /// The role check ignores case, while the role claims in LocalPrincipal keep the exact spelling
    /// from OperatorRoles.
    /// </summary>
    public bool IsInRole(string role) => OperatorRoles.Contains(role, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only these three claim types are answered; role and every other type return null here even
    /// though GetAllClaims includes role claims.
    /// </summary>
    public string? GetClaim(string claimType) => claimType switch
    {
        ClaimTypes.NameIdentifier => LocalUserId.ToString(),
        ClaimTypes.Email => Email,
        ClaimTypes.Name => DisplayName,
        _ => null,
    };

    public IEnumerable<Claim> GetAllClaims() => LocalPrincipal.Claims;

    public Guid GetUserId() => LocalUserId;

    public Task<Guid?> GetUserIdAsync() => Task.FromResult<Guid?>(LocalUserId);

    public ClaimsPrincipal GetUser() => LocalPrincipal;

    // Immutable, always-authenticated observer — assigning a different user is ignored.
    public void SetUser(ClaimsPrincipal user) { }

    /// <summary>
    /// The email and name literals here must match the Email and DisplayName properties, or
    /// GetClaim and GetAllClaims will disagree.
    /// </summary>
    private static ClaimsPrincipal BuildLocalPrincipal()
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, LocalUserId.ToString()),
            new(ClaimTypes.Email, "operator@railcommand.local"),
            new(ClaimTypes.Name, "Local Operator"),
        };
        claims.AddRange(OperatorRoles.Select(r => new Claim(ClaimTypes.Role, r)));
        // A non-empty authentication type is what makes ClaimsIdentity.IsAuthenticated true for
        // this principal.
        return new ClaimsPrincipal(new ClaimsIdentity(claims, "local-operator"));
    }
}
