/*
 * Declares validation checks for external integration settings: a Stripe key with an optional
 * Connect account, a Gemini key, a JMRI endpoint and port, and a webhook URL.
 */
namespace NorraTia.Application.Services;

public interface IIntegrationValidationService
{
    Task<IntegrationValidationResult> ValidateStripeAsync(string apiKey, string? connectAccountId = null, CancellationToken cancellationToken = default);

    Task<IntegrationValidationResult> ValidateGeminiAsync(string apiKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// The timeout is given in seconds and defaults to five.
    /// </summary>
    Task<IntegrationValidationResult> ValidateJmriAsync(string endpoint, int port, int timeoutSeconds = 5, CancellationToken cancellationToken = default);

    /// <summary>
    /// Only the webhook check is synchronous, and it takes no cancellation token.
    /// </summary>
    IntegrationValidationResult ValidateWebhookUrl(string webhookUrl);
}
