/*
 * Adds claims to an already authenticated principal after external sign-in. It takes the email
 * from the first present of the email, preferred_username or upn claims and checks whether an
 * Identity user exists; that check only affects logging. It then queries for a primary
 * organization membership whose user has that email. An organization_id and/or display_name claim
 * is appended as a new ClaimsIdentity, mutating the caller's principal in place. Any exception is
 * logged and swallowed, so sign-in continues with the original claims.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Data;
using NorraTia.Domain.Identity;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Enriches an authenticated principal after external sign-in:
/// - Resolves email from the email, preferred_username or upn claims
/// - Adds organization and display name claims
/// - Never fails authentication when enrichment fails
/// </summary>
public sealed class AuthPrincipalEnrichmentService : IAuthPrincipalEnrichmentService
{
    private readonly TenantDbContext _dbContext;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<AuthPrincipalEnrichmentService> _logger;

    public AuthPrincipalEnrichmentService(
        TenantDbContext dbContext,
        UserManager<ApplicationUser> userManager,
        ILogger<AuthPrincipalEnrichmentService> logger)
    {
        _dbContext = dbContext;
        _userManager = userManager;
        _logger = logger;
    }

    public async Task EnrichPrincipalAsync(
        ClaimsPrincipal principal,
        string? displayName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var email = principal.FindFirst("email")?.Value
                        ?? principal.FindFirst("preferred_username")?.Value
                        ?? principal.FindFirst("upn")?.Value;
            var oid = principal.FindFirst("oid")?.Value;

            // Empty or whitespace-only values count as missing. In that case no claims are added
            // at all, not even display_name.
            if (string.IsNullOrWhiteSpace(email))
            {
                _logger.LogWarning("Auth enrichment skipped: missing email claim. OID={ObjectId}", oid);
                return;
            }

            _logger.LogInformation("Auth enrichment started for {Email}. OID={ObjectId}", email, oid);

            // 1) Resolve user by email (case-insensitive in Identity)
            var user = await _userManager.FindByEmailAsync(email);
            // The result is used only for logging. The membership query below runs either way and
            // does not use user.Id.
            if (user is null)
            {
                _logger.LogInformation(
                    "User {Email} does not yet exist in Identity. It will be provisioned by external login flow.",
                    email);
                // Do NOT create identity here (external provider sign-in will create it)
            }
            else
            {
                _logger.LogDebug("User {Email} exists in Identity store with Id {Id}", email, user.Id);
            }

            // 2) Load organization membership (single query)
            var membership = await _dbContext.OrganizationMemberships
                .Include(m => m.User)
                .Where(m => m.User.Email == email && m.IsPrimary)
                .FirstOrDefaultAsync(cancellationToken);

            // 3) Build additional claims
            var newClaims = new List<Claim>();

            // Only a primary membership counts. Without one, no organization_id claim is added.
            if (membership is not null)
                newClaims.Add(new Claim("organization_id", membership.OrganizationId.ToString()));

            // The display name comes from the caller, not from the principal's claims.
            if (!string.IsNullOrWhiteSpace(displayName))
                newClaims.Add(new Claim("display_name", displayName));

            // When there is nothing to add, no identity is attached.
            if (newClaims.Count > 0)
            {
                // The new ClaimsIdentity has no authentication type, so its IsAuthenticated is
                // false. Principal-level lookups such as FindFirst and HasClaim search all
                // identities, so the added claims are still found.
                principal.AddIdentity(new ClaimsIdentity(newClaims));
                _logger.LogInformation(
                    "Auth enrichment added {Count} claims for {Email}",
                    newClaims.Count,
                    email);
            }
        }
        catch (Exception ex)
        {
            // Critical: never break authentication because of enrichment.
            _logger.LogError(ex, "Auth enrichment failed. Proceeding without additional claims.");
        }
    }
}
