/*
 * Creates or updates an organization's integration settings, or issues or revokes an API key for
 * it. The validator checks the type against a fixed list, ignoring case, and checks that settings
 * are not null. The handler takes tenant and user ids from the context, confirms the organization
 * row exists, then dispatches on the lowercased type. For "stripe", "gemini", "jmri" and
 * "webhook", helpers pull the required keys from the settings and call the validation service, and
 * only a valid result goes on to serialize the settings and update or create the stored
 * integration with a single save. The "api" type branches to key generation or revocation, each
 * saving on its own, and any thrown exception becomes a failed result.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using System.Text.Json;

namespace NorraTia.Application.Commands.Integrations;

/// <summary>
/// Settings holds string values whose expected keys depend on IntegrationType, for example "apiKey"
/// for "stripe", or "endpoint" and "port" for "jmri".
/// </summary>
public class UpdateIntegrationCommand : ICommand<UpdateIntegrationResult>
{
    public Guid IntegrationId { get; set; }
    public string IntegrationType { get; set; } = string.Empty;
    /// <summary>
    /// The handler treats the integration as enabled when either this or Enabled is true, so it is
    /// stored as disabled only when both are false.
    /// </summary>
    public bool IsEnabled { get; set; }
    public bool Enabled { get; set; } // Support both IsEnabled and Enabled for backward compatibility
    public Dictionary<string, string> Settings { get; set; } = new();
}

public class UpdateIntegrationResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid? IntegrationId { get; set; }
    /// <summary>
    /// On success this holds the validation service's metadata for the four validated types, or for
    /// "api" the generated key details or the revocation marker; every failure leaves it empty.
    /// </summary>
    public Dictionary<string, object> ValidationMetadata { get; set; } = new();
}

public class UpdateIntegrationCommandValidator : AbstractValidator<UpdateIntegrationCommand>
{
    /// <summary>
    /// Compared against the lowercased type, so "Stripe" passes; these are the same five strings
    /// the handler's switch has cases for.
    /// </summary>
    private readonly string[] _validIntegrationTypes = new[] { "stripe", "gemini", "jmri", "webhook", "api" };

    public UpdateIntegrationCommandValidator()
    {
        // Rejects an empty type and any type outside the list, whatever its letter case.
        RuleFor(x => x.IntegrationType)
            .NotEmpty()
            .Must(x => _validIntegrationTypes.Contains(x.ToLower()))
            .WithMessage("Invalid integration type");

        RuleFor(x => x.Settings)
            .NotNull()
            .WithMessage("Settings cannot be null");
    }
}

public class UpdateIntegrationCommandHandler : ICommandHandler<UpdateIntegrationCommand, UpdateIntegrationResult>
{
    /// <summary>
    /// Supplies the current tenant and user ids as well as the organization, integration and API
    /// key tables.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Performs the service-specific checks once the helpers below have pulled the required values
    /// from the settings.
    /// </summary>
    private readonly IIntegrationValidationService _validationService;

    public UpdateIntegrationCommandHandler(
        IApplicationDbContext context,
        IIntegrationValidationService validationService)
    {
        _context = context;
        _validationService = validationService;
    }

    public async Task<UpdateIntegrationResult> HandleAsync(
        UpdateIntegrationCommand command,
        CancellationToken cancellationToken)
    {
        // Failures are returned as IsSuccess false rather than thrown; the catch also turns the
        // missing-tenant or missing-user exceptions into such a result.
        try
        {
            // Validate tenant context
            var organizationId = _context.CurrentTenantId ?? throw new InvalidOperationException("No organization context");
            // Checked for every type because it comes before the switch, though only the "api"
            // path uses it.
            var userId = _context.CurrentUserId ?? throw new InvalidOperationException("No user context");

            // Verify organization exists
            var organization = await _context.Organizations
                .FirstOrDefaultAsync(o => o.Id == organizationId, cancellationToken);
            
            // Nothing has been written yet, so returning here leaves the database untouched.
            if (organization == null)
            {
                return new UpdateIntegrationResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Organization not found"
                };
            }

            // Determine enabled state (support both Enabled and IsEnabled)
            var isEnabled = command.IsEnabled || command.Enabled;

            // Validate and process based on integration type
            IntegrationValidationResult? validationResult;
            
            // Lowercasing lets "Webhook" and "webhook" take the same branch; the validated cases
            // break out to the shared save below, while "api" and the default return directly.
            switch (command.IntegrationType.ToLower())
            {
                case "stripe":
                    validationResult = await ValidateStripeIntegrationAsync(command.Settings, cancellationToken);
                    // A failed check returns before anything is saved, so settings that fail
                    // validation are never stored.
                    if (!validationResult.IsValid)
                    {
                        return new UpdateIntegrationResult
                        {
                            IsSuccess = false,
                            ErrorMessage = validationResult.ErrorMessage
                        };
                    }
                    break;

                case "gemini":
                    validationResult = await ValidateGeminiIntegrationAsync(command.Settings, cancellationToken);
                    if (!validationResult.IsValid)
                    {
                        return new UpdateIntegrationResult
                        {
                            IsSuccess = false,
                            ErrorMessage = validationResult.ErrorMessage
                        };
                    }
                    break;

                case "jmri":
                    validationResult = await ValidateJmriIntegrationAsync(command.Settings, cancellationToken);
                    if (!validationResult.IsValid)
                    {
                        return new UpdateIntegrationResult
                        {
                            IsSuccess = false,
                            ErrorMessage = validationResult.ErrorMessage
                        };
                    }
                    break;

                case "webhook":
                    validationResult = ValidateWebhookIntegration(command.Settings);
                    if (!validationResult.IsValid)
                    {
                        return new UpdateIntegrationResult
                        {
                            IsSuccess = false,
                            ErrorMessage = validationResult.ErrorMessage
                        };
                    }
                    break;

                case "api":
                    // API key integration - handle generation/revocation separately
                    return await HandleApiKeyIntegrationAsync(command, organizationId, userId, cancellationToken);

                // Any type without a case ends here without touching the database.
                default:
                    return new UpdateIntegrationResult
                    {
                        IsSuccess = false,
                        ErrorMessage = $"Unsupported integration type: {command.IntegrationType}"
                    };
            }

            // Serialize settings to JSON
            var settingsJson = JsonSerializer.Serialize(command.Settings);

            // Create or update OrganizationIntegration entity
            OrganizationIntegration? integration;

            // Guid.Empty selects creation; any other id must match a row owned by the caller's
            // organization, so an id from another organization reports not found.
            if (command.IntegrationId != Guid.Empty)
            {
                // Update existing integration
                integration = await _context.OrganizationIntegrations
                    .FirstOrDefaultAsync(i => i.Id == command.IntegrationId && i.OrganizationId == organizationId, cancellationToken);

                if (integration == null)
                {
                    return new UpdateIntegrationResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Integration not found"
                    };
                }

                // Both calls run only after the type-specific validation above succeeded.
                integration.UpdateSettings(isEnabled, settingsJson);
                integration.MarkValidated();
            }
            else
            {
                // Create new integration
                integration = OrganizationIntegration.Create(
                    organizationId,
                    command.IntegrationType.ToLower(),
                    isEnabled,
                    settingsJson);

                integration.MarkValidated();

                // Registering the new entity lets the single SaveChangesAsync below insert it,
                // while the update branch relies on the entity it loaded.
                await _context.OrganizationIntegrations.AddAsync(integration, cancellationToken);
            }

            await _context.SaveChangesAsync(cancellationToken);

            // validationResult is always assigned here, because each case that breaks sets it
            // first; the ?? fallback only covers the nullable declaration.
            return new UpdateIntegrationResult
            {
                IsSuccess = true,
                IntegrationId = integration.Id,
                ValidationMetadata = validationResult?.Metadata ?? new Dictionary<string, object>()
            };
        }
        catch (Exception ex)
        {
            return new UpdateIntegrationResult
            {
                IsSuccess = false,
                ErrorMessage = $"Failed to update integration: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Requires a non-blank "apiKey"; "connectAccountId" is optional and passed as null when
    /// absent, since TryGetValue leaves its out value at the default.
    /// </summary>
    private async Task<IntegrationValidationResult> ValidateStripeIntegrationAsync(
        Dictionary<string, string> settings,
        CancellationToken cancellationToken)
    {
        if (!settings.TryGetValue("apiKey", out var apiKey) || string.IsNullOrWhiteSpace(apiKey))
        {
            return IntegrationValidationResult.Failure("Stripe API key is required in settings");
        }

        settings.TryGetValue("connectAccountId", out var connectAccountId);

        return await _validationService.ValidateStripeAsync(apiKey, connectAccountId, cancellationToken);
    }

    /// <summary>
    /// Requires only a non-blank "apiKey" and leaves everything else to the validation service.
    /// </summary>
    private async Task<IntegrationValidationResult> ValidateGeminiIntegrationAsync(
        Dictionary<string, string> settings,
        CancellationToken cancellationToken)
    {
        if (!settings.TryGetValue("apiKey", out var apiKey) || string.IsNullOrWhiteSpace(apiKey))
        {
            return IntegrationValidationResult.Failure("Gemini API key is required in settings");
        }

        return await _validationService.ValidateGeminiAsync(apiKey, cancellationToken);
    }

    /// <summary>
    /// The port only has to parse as an int, for example "8080"; timeoutSeconds falls back to 5
    /// when it is missing or not numeric, so "abc" yields 5 rather than a failure.
    /// </summary>
    private async Task<IntegrationValidationResult> ValidateJmriIntegrationAsync(
        Dictionary<string, string> settings,
        CancellationToken cancellationToken)
    {
        if (!settings.TryGetValue("endpoint", out var endpoint) || string.IsNullOrWhiteSpace(endpoint))
        {
            return IntegrationValidationResult.Failure("JMRI endpoint is required in settings");
        }

        if (!settings.TryGetValue("port", out var portStr) || !int.TryParse(portStr, out var port))
        {
            return IntegrationValidationResult.Failure("JMRI port is required and must be a valid integer");
        }

        var timeoutSeconds = 5; // Default timeout
        if (settings.TryGetValue("timeoutSeconds", out var timeoutStr) && int.TryParse(timeoutStr, out var timeout))
        {
            timeoutSeconds = timeout;
        }

        return await _validationService.ValidateJmriAsync(endpoint, port, timeoutSeconds, cancellationToken);
    }

    /// <summary>
    /// Checks only that a non-blank "url" is present and leaves the format check to
    /// ValidateWebhookUrl; this is the one synchronous check.
    /// </summary>
    private IntegrationValidationResult ValidateWebhookIntegration(Dictionary<string, string> settings)
    {
        if (!settings.TryGetValue("url", out var url) || string.IsNullOrWhiteSpace(url))
        {
            return IntegrationValidationResult.Failure("Webhook URL is required in settings");
        }

        return _validationService.ValidateWebhookUrl(url);
    }

    /// <summary>
    /// An "action" setting equal to "revoke" in any letter case goes to revocation; any other or
    /// missing action generates a key, and neither path uses the OrganizationIntegrations table.
    /// </summary>
    private async Task<UpdateIntegrationResult> HandleApiKeyIntegrationAsync(
        UpdateIntegrationCommand command,
        Guid organizationId,
        Guid userId,
        CancellationToken cancellationToken)
    {
        // Check if this is a revocation request
        if (command.Settings.TryGetValue("action", out var action) && 
            action.Equals("revoke", StringComparison.OrdinalIgnoreCase))
        {
            return await RevokeApiKeyAsync(command.Settings, organizationId, cancellationToken);
        }

        // Otherwise, generate a new API key
        return await GenerateApiKeyAsync(command, organizationId, userId, cancellationToken);
    }

    /// <summary>
    /// With empty settings the key is named "API Key", has ReadWrite scope, expires 365 days from
    /// now in UTC and is limited to 1000 per hour.
    /// </summary>
    private async Task<UpdateIntegrationResult> GenerateApiKeyAsync(
        UpdateIntegrationCommand command,
        Guid organizationId,
        Guid userId,
        CancellationToken cancellationToken)
    {
        // Extract settings
        var name = command.Settings.TryGetValue("name", out var nameValue) ? nameValue : "API Key";
        var description = command.Settings.TryGetValue("description", out var desc) ? desc : null;
        var scopeStr = command.Settings.TryGetValue("scope", out var scopeValue) ? scopeValue : nameof(ApiKeyScope.ReadWrite);
        var expiresInDays = command.Settings.TryGetValue("expiresInDays", out var expiresValue) && int.TryParse(expiresValue, out var expDays) 
            ? expDays 
            : 365;
        var rateLimitPerHour = command.Settings.TryGetValue("rateLimitPerHour", out var rateLimitValue) && int.TryParse(rateLimitValue, out var rateLimit)
            ? rateLimit
            : 1000;

        // Parse scope
        if (!Enum.TryParse<ApiKeyScope>(scopeStr, true, out var scope))
        {
            // A scope that doesn't match an ApiKeyScope name, ignoring case, falls back to
            // ReadWrite instead of failing; numeric strings are also accepted by Enum.TryParse.
            scope = ApiKeyScope.ReadWrite; // Default to ReadWrite
        }

        // Parse permissions
        List<string>? permissions = null;
        if (command.Settings.TryGetValue("permissions", out var permissionsValue))
        {
            // For example "read, write,,admin" becomes read, write and admin, because empty pieces
            // are dropped and the rest are trimmed; a missing setting leaves permissions null
            // rather than an empty list.
            permissions = permissionsValue.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .ToList();
        }

        // Get IP whitelist
        string? ipWhitelist = null;
        // The whitelist string is passed on exactly as given, without any parsing here.
        if (command.Settings.TryGetValue("ipWhitelist", out var ipValue))
        {
            ipWhitelist = ipValue;
        }

        // Calculate expiration
        var expiresAt = DateTime.UtcNow.AddDays(expiresInDays);

        // Create API key
        var (apiKey, plainKey) = ApiKey.Create(
            name: name,
            userId: userId,
            organizationId: organizationId,
            scope: scope,
            expiresAt: expiresAt,
            description: description,
            permissions: permissions,
            ipWhitelist: ipWhitelist,
            rateLimitPerHour: rateLimitPerHour);

        // Add to database
        await _context.ApiKeys.AddAsync(apiKey, cancellationToken);
        // The save happens here because this path returns before the shared save in HandleAsync.
        await _context.SaveChangesAsync(cancellationToken);

        // ApiKey.Create returns the plain key separately from the entity, and this metadata is the
        // only place the caller receives it, alongside the entity's KeyPrefix.
        return new UpdateIntegrationResult
        {
            IsSuccess = true,
            IntegrationId = apiKey.Id,
            ValidationMetadata = new Dictionary<string, object>
            {
                ["ApiKeyId"] = apiKey.Id,
                ["ApiKey"] = plainKey,
                ["ApiKeyPrefix"] = apiKey.KeyPrefix,
                ["ExpiresAt"] = apiKey.ExpiresAt,
                ["Scope"] = scope.ToString()
            }
        };
    }

    /// <summary>
    /// The id must parse as a Guid and belong to the caller's organization; the key is deactivated
    /// in place, not removed.
    /// </summary>
    private async Task<UpdateIntegrationResult> RevokeApiKeyAsync(
        Dictionary<string, string> settings,
        Guid organizationId,
        CancellationToken cancellationToken)
    {
        // Get API key ID from settings
        if (!settings.TryGetValue("apiKeyId", out var apiKeyIdStr) || !Guid.TryParse(apiKeyIdStr, out var apiKeyId))
        {
            return new UpdateIntegrationResult
            {
                IsSuccess = false,
                ErrorMessage = "API key ID is required for revocation"
            };
        }

        // Find API key
        var apiKey = await _context.ApiKeys
            .FirstOrDefaultAsync(k => k.Id == apiKeyId && k.OrganizationId == organizationId, cancellationToken);

        if (apiKey == null)
        {
            return new UpdateIntegrationResult
            {
                IsSuccess = false,
                ErrorMessage = "API key not found"
            };
        }

        // Deactivate (revoke) the API key
        apiKey.Deactivate();
        await _context.SaveChangesAsync(cancellationToken);

        // IntegrationId is left null on revocation, and the revoked key's id is reported in the
        // metadata instead.
        return new UpdateIntegrationResult
        {
            IsSuccess = true,
            ValidationMetadata = new Dictionary<string, object>
            {
                ["ApiKeyId"] = apiKey.Id,
                ["Revoked"] = true
            }
        };
    }
}
