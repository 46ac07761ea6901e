/*
 * Resolves the signed-in user and tenant for each Blazor Server circuit and pushes them into the
 * user service, the tenant service and the DbContext. When a circuit opens, it subscribes to
 * authentication changes and runs SetUserStateAsync, and it runs that again on reconnection.
 * AuthenticationChanged repeats the same resolution whenever the provider raises its event. The
 * user ID comes from the first of three claim names, and the tenant comes from an org claim or,
 * failing that, from the user's non-deleted preference row. The readiness service is marked ready
 * only once both IDs are applied, and it is reset on paths that cannot resolve them.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;
using System.Security.Claims;

namespace NorraTia.Infrastructure.SignalR;

/// <summary>
/// Blazor Server circuit handler that initializes the user service on circuit creation
/// and configures the tenant service and DbContext for the circuit's user
/// </summary>
public sealed class UserCircuitHandler : CircuitHandler, IDisposable
{
    /// <summary>
    /// Supplies the principal and the AuthenticationStateChanged event; the subscription added in
    /// OnCircuitOpenedAsync is removed only in Dispose.
    /// </summary>
    private readonly AuthenticationStateProvider _authenticationStateProvider;
    private readonly BlazorCurrentUserService _userService;
    private readonly ITenantService _tenantService;
    /// <summary>
    /// Serves both as the source of the preference fallback query and as the receiver of SetUserId.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    /// <summary>
    /// Components rely on this to know when tenant and user ID are in place; MarkReady is called
    /// only after both setters.
    /// </summary>
    private readonly IUserContextReadyService _userContextReadyService;
    private readonly ILogger<UserCircuitHandler> _logger;

    public UserCircuitHandler(
        AuthenticationStateProvider authenticationStateProvider,
        BlazorCurrentUserService userService,
        ITenantService tenantService,
        TenantDbContext dbContext,
        IUserContextReadyService userContextReadyService,
        ILogger<UserCircuitHandler> logger)
    {
        _authenticationStateProvider = authenticationStateProvider;
        _userService = userService;
        _tenantService = tenantService;
        _dbContext = dbContext;
        _userContextReadyService = userContextReadyService;
        _logger = logger;
    }

    /// <summary>
    /// The event handler is attached before the first resolution, so a change raised while
    /// SetUserStateAsync is awaiting still reaches AuthenticationChanged.
    /// </summary>
    public override async Task OnCircuitOpenedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        // Subscribe to authentication state changes
        _authenticationStateProvider.AuthenticationStateChanged += AuthenticationChanged;
        
        _logger.LogInformation("✅ Circuit opened: {CircuitId}", circuit.Id);

        // Set initial user state (configures all contexts)
        await SetUserStateAsync(circuit);
    }

    /// <summary>
    /// Rerunning the full resolution lets a reconnected circuit pick up a changed principal or a
    /// changed stored preference.
    /// </summary>
    public override async Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        _logger.LogInformation("🔄 Connection up (reconnection): {CircuitId}", circuit.Id);
        
        // Re-set context on reconnection
        await SetUserStateAsync(circuit);
    }

    /// <summary>
    /// Any early return leaves the tenant service and DbContext as they were, but resets readiness,
    /// so components should not query until MarkReady is called again.
    /// </summary>
    private async Task SetUserStateAsync(Circuit circuit)
    {
        try
        {
            var authState = await _authenticationStateProvider.GetAuthenticationStateAsync();
            // The user service gets the principal before any validation, so it is updated even for
            // anonymous users or when resolution later fails.
            _userService.SetUser(authState.User);

            if (authState.User.Identity?.IsAuthenticated == true)
            {
                // Extract user ID
                var userIdClaim = authState.User.FindFirst(ClaimTypes.NameIdentifier)
                    ?? authState.User.FindFirst("sub")
                    ?? authState.User.FindFirst("user_id");
                    
                // A missing claim or a value that is not a GUID, such as "abc", stops here without
                // touching the tenant.
                if (userIdClaim == null || !Guid.TryParse(userIdClaim.Value, out var userId))
                {
                    _logger.LogWarning("⚠️ Authenticated user has no valid user ID claim for circuit {CircuitId}", circuit.Id);
                    _userContextReadyService.Reset();
                    return;
                }

                Guid tenantId;

                // PRIMARY: Extract tenant from JWT
                var tenantIdClaim = authState.User.FindFirst("org_id") 
                    ?? authState.User.FindFirst("organization_id");
                    
                // The claim wins when present and parseable; a claim holding a non-GUID value
                // falls through to the database lookup instead of failing.
                if (tenantIdClaim != null && Guid.TryParse(tenantIdClaim.Value, out var claimTenantId))
                {
                    tenantId = claimTenantId;
                    _logger.LogInformation(
                        "✅ Set context for circuit {CircuitId} (JWT claim): Tenant {TenantId}, User {UserId}",
                        circuit.Id, tenantId, userId);
                }
                // FALLBACK: Database if no JWT claim
                else
                {
                    // IgnoreQueryFilters removes any global filters on UserPreferences, so
                    // soft-deleted rows are excluded only by the explicit DeletedAt check; with no
                    // ordering, the row returned when several match depends on the database.
                    var preference = await _dbContext.UserPreferences
                        .AsNoTracking()
                        .IgnoreQueryFilters()
                        .Where(p => p.UserId == userId && p.DeletedAt == null)
                        .FirstOrDefaultAsync();

                    // Matches only when a row exists and SelectedOrganizationId is non-null; a
                    // null preference or null selection goes to the warning branch.
                    if (preference?.SelectedOrganizationId is Guid selectedTenantId)
                    {
                        tenantId = selectedTenantId;
                        _logger.LogInformation(
                            "✅ Set context for circuit {CircuitId} (database preference fallback): Tenant {TenantId}, User {UserId}",
                            circuit.Id, tenantId, userId);
                    }
                    else
                    {
                        _logger.LogWarning(
                            "⚠️ Authenticated user but no org_id claim or preference for circuit {CircuitId}, user {UserId}",
                            circuit.Id, userId);
                        _userContextReadyService.Reset();
                        return;
                    }
                }

                // Configure TenantService and DbContext for this circuit
                // This ensures the circuit has the correct tenant/user context immediately
                _tenantService.SetCurrentTenant(tenantId);
                // Tenant and user ID are both set before MarkReady, so a component that waits for
                // readiness sees a fully configured context.
                _dbContext.SetUserId(userId);
                _logger.LogInformation(
                    "🔐 DbContext configured: TenantId={TenantId}, UserId={UserId}",
                    tenantId, userId);
                
                // Mark context as ready - components can now safely query data
                _userContextReadyService.MarkReady(userId, tenantId);
            }
            else
            {
                // User is anonymous, clear tenant
                _tenantService.SetCurrentTenant(Guid.Empty);
                // The anonymous path clears the tenant to Guid.Empty but does not call SetUserId,
                // so the DbContext keeps whatever user ID it had before.
                _logger.LogDebug("User not authenticated for circuit {CircuitId}", circuit.Id);
                _userContextReadyService.Reset();
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed without calling Reset, so readiness keeps its
            // previous state after a failure.
            _logger.LogError(ex, "Error setting user state for circuit {CircuitId}", circuit.Id);
        }
    }

    /// <summary>
    /// Called when authentication state changes (e.g., user logs in)
    /// </summary>
    private async void AuthenticationChanged(Task<AuthenticationState> task)
    {
        // The method is async void and no caller awaits it, so this try/catch is the only thing
        // stopping an exception from escaping onto the synchronization context.
        try
        {
            // The provider passes the new state as a task; awaiting it may complete later than the
            // event itself.
            var authState = await task;
            
            // Update the user service; the DbContext is configured below
            _userService.SetUser(authState.User);
            
            if (authState.User.Identity?.IsAuthenticated == true)
            {
                // Extract user ID from JWT claims
                var userIdClaim = authState.User.FindFirst(ClaimTypes.NameIdentifier) 
                    ?? authState.User.FindFirst("sub")
                    ?? authState.User.FindFirst("user_id");
                    
                // Uses the same claim order as SetUserStateAsync; here an invalid ID is handled in
                // the else branch rather than by returning early.
                if (userIdClaim != null && Guid.TryParse(userIdClaim.Value, out var userId))
                {
                    // Try to get organization from JWT first, fallback to database
                    Guid tenantId;
                    
                    var tenantIdClaim = authState.User.FindFirst("org_id") 
                        ?? authState.User.FindFirst("organization_id");
                        
                    if (tenantIdClaim != null && Guid.TryParse(tenantIdClaim.Value, out var claimTenantId))
                    {
                        tenantId = claimTenantId;
                        _logger.LogInformation(
                            "🔐 Authentication changed: User {UserId} authenticated, Tenant {TenantId} (JWT claim)",
                            userId, tenantId);
                    }
                    else
                    {
                        // Fallback to database (handles organization switching where JWT isn't refreshed)
                        var preference = await _dbContext.UserPreferences
                            .AsNoTracking()
                            .IgnoreQueryFilters()
                            .Where(p => p.UserId == userId && p.DeletedAt == null)
                            .FirstOrDefaultAsync();
                            
                        if (preference?.SelectedOrganizationId is Guid selectedOrgId)
                        {
                            tenantId = selectedOrgId;
                            _logger.LogInformation(
                                "🔐 Authentication changed: User {UserId} authenticated, Tenant {TenantId} (database preference fallback)",
                                userId, tenantId);
                        }
                        else
                        {
                            _logger.LogWarning(
                                "⚠️ Authentication changed: User {UserId} authenticated but no org_id claim or preference",
                                userId);
                            _userContextReadyService.Reset();
                            return;
                        }
                    }
                    
                    // Configure BOTH TenantService AND DbContext
                    // This ensures query filters work correctly
                    _tenantService.SetCurrentTenant(tenantId);
                    // Set together with the tenant so that both filter inputs change at the same
                    // moment.
                    _dbContext.SetUserId(userId);  // MUST set user ID for user-based permission queries
                    _logger.LogInformation(
                        "🔐 Auth change: DbContext configured: TenantId={TenantId}, UserId={UserId}",
                        tenantId, userId);
                    
                    // Mark context as ready - components can now safely query data
                    _userContextReadyService.MarkReady(userId, tenantId);
                }
                else
                {
                    // Unlike the logout path, the tenant service keeps its previous tenant here;
                    // only readiness is cleared.
                    _logger.LogWarning("⚠️ Authenticated user has no valid user ID claim during auth change");
                    _userContextReadyService.Reset();
                }
            }
            else
            {
                // User logged out
                _logger.LogInformation("🔐 Authentication changed: User logged out");
                // Logout clears the tenant but leaves the DbContext user ID unchanged, matching
                // the anonymous branch of SetUserStateAsync.
                _tenantService.SetCurrentTenant(Guid.Empty);
                _userContextReadyService.Reset();
            }
        }
        catch (Exception ex)
        {
            // Logged only; readiness is not reset, so a failed change leaves the previous user and
            // tenant marked ready.
            _logger.LogError(ex, "Error handling authentication state change");
        }
    }

    public void Dispose()
    {
        // Without this, the provider would keep a reference to this handler and keep invoking it
        // after the circuit is gone.
        _authenticationStateProvider.AuthenticationStateChanged -= AuthenticationChanged;
    }
}
