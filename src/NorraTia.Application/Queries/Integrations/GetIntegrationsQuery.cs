using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Integrations;

/// <summary>
/// Query to retrieve integration settings for the organization.
/// </summary>
public class GetIntegrationsQuery : IQuery<IntegrationsDto>
{
}

/// <summary>
/// Handler for retrieving organization integration settings.
/// </summary>
public class GetIntegrationsQueryHandler : IQueryHandler<GetIntegrationsQuery, IntegrationsDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetIntegrationsQueryHandler> _logger;

    public GetIntegrationsQueryHandler(
        IApplicationDbContext context,
        ILogger<GetIntegrationsQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<IntegrationsDto> HandleAsync(
        GetIntegrationsQuery query,
        CancellationToken cancellationToken)
    {
        var organizationId = _context.CurrentTenantId 
            ?? throw new InvalidOperationException("No organization context");

        try
        {
            // A missing or soft-deleted organization returns the defaults instead of an error.
            var organization = await _context.Organizations
                .FirstOrDefaultAsync(o => o.Id == organizationId && o.DeletedAt == null, cancellationToken);

            if (organization == null)
            {
                _logger.LogWarning("Organization {OrganizationId} not found", organizationId);
                return GetDefaultDto(organizationId);
            }

            // Get Stripe connected account
            var stripeAccount = await _context.StripeConnectedAccounts
                .FirstOrDefaultAsync(s => s.OrganizationId == organizationId && s.DeletedAt == null, cancellationToken);

            // Get subscription to check for AI features
            var subscriptionResult = await _context.OrganizationSubscriptions
                .Include(s => s.Plan)
                .FirstOrDefaultAsync(s => s.OrganizationId == organizationId && 
                    s.Status == Domain.Enums.SubscriptionStatus.Active, cancellationToken);

            // Vision is on for any active plan not named "Starter" or "Free", so a new plan name
            // turns it on by default; the comparison is exact and case-sensitive.
            bool azureVisionEnabled = subscriptionResult?.Plan != null && 
                subscriptionResult.Plan.Name != "Starter" && 
                subscriptionResult.Plan.Name != "Free";

            // Get feature flags from organization settings
            bool jmriEnabled = organization.Settings?.IsFeatureEnabled("jmri") ?? false;
            bool webhooksEnabled = organization.Settings?.IsFeatureEnabled("webhooks") ?? false;
            // Unlike JMRI and webhooks, API keys count as enabled when the organization has no
            // settings, matching GetDefaultDto.
            bool apiKeysEnabled = organization.Settings?.IsFeatureEnabled("api_keys") ?? true;

            // Extract JMRI and webhook URLs from settings if stored
            string? jmriEndpoint = null;
            string? webhookUrl = null;

            // OperationsSettings must be a flat JSON object of string values; any other shape
            // throws JsonException, which is swallowed so both URLs stay null.
            if (!string.IsNullOrEmpty(organization.OperationsSettings))
            {
                try
                {
                    var settings = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(
                        organization.OperationsSettings);
                    if (settings != null)
                    {
                        // A missing key leaves the out value null, so each URL is set
                        // independently.
                        settings.TryGetValue("jmri_endpoint", out jmriEndpoint);
                        settings.TryGetValue("webhook_url", out webhookUrl);
                    }
                }
                catch (System.Text.Json.JsonException)
                {
                    // Ignore parsing errors
                }
            }

            return new IntegrationsDto
            {
                OrganizationId = organizationId,
                StripeConnected = stripeAccount != null && stripeAccount.ChargesEnabled,
                StripeAccountId = stripeAccount?.StripeAccountId,
                AzureVisionEnabled = azureVisionEnabled,
                JmriEnabled = jmriEnabled,
                JmriEndpoint = jmriEndpoint,
                WebhooksEnabled = webhooksEnabled,
                WebhookUrl = webhookUrl,
                ApiKeysEnabled = apiKeysEnabled
            };
        }
        catch (Exception ex)
        {
            // Any failure is logged and turned into the default DTO, so callers never see an
            // exception from this handler, and a database error looks like "nothing enabled".
            _logger.LogError(ex, "Error retrieving integrations for organization {OrganizationId}", organizationId);
            return GetDefaultDto(organizationId);
        }
    }

    /// <summary>
    /// Defaults used when the organization is missing or loading fails: everything off except API
    /// keys.
    /// </summary>
    private static IntegrationsDto GetDefaultDto(Guid organizationId)
    {
        return new IntegrationsDto
        {
            OrganizationId = organizationId,
            StripeConnected = false,
            StripeAccountId = null,
            AzureVisionEnabled = false,
            JmriEnabled = false,
            JmriEndpoint = null,
            WebhooksEnabled = false,
            WebhookUrl = null,
            ApiKeysEnabled = true
        };
    }
}

/// <summary>
/// DTO for organization integration settings.
/// </summary>
public class IntegrationsDto
{
    /// <summary>
    /// Organization ID.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Whether Stripe is connected.
    /// </summary>
    public bool StripeConnected { get; set; }

    /// <summary>
    /// Stripe account ID if connected.
    /// </summary>
    public string? StripeAccountId { get; set; }

    /// <summary>
    /// Whether Azure Vision AR detection is enabled.
    /// </summary>
    public bool AzureVisionEnabled { get; set; }

    /// <summary>
    /// Whether JMRI is enabled.
    /// </summary>
    public bool JmriEnabled { get; set; }

    /// <summary>
    /// JMRI endpoint URL if configured.
    /// </summary>
    public string? JmriEndpoint { get; set; }

    /// <summary>
    /// Whether webhooks are enabled.
    /// </summary>
    public bool WebhooksEnabled { get; set; }

    /// <summary>
    /// Webhook URL if configured.
    /// </summary>
    public string? WebhookUrl { get; set; }

    /// <summary>
    /// Whether API keys are enabled.
    /// </summary>
    public bool ApiKeysEnabled { get; set; }
}
