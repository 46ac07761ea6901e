
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Keeps the Stripe secret and publishable keys as a pair; rotation replaces both and records who
/// rotated them and why, so callers should fetch the active key per call rather than hold it.
/// </summary>
public interface IStripeKeyManager
{
    /// <summary>
    /// Get the active secret key for Stripe API calls
    /// </summary>
    Task<string> GetActiveSecretKeyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get the active publishable key for frontend use
    /// </summary>
    Task<string> GetActivePublishableKeyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Rotate Stripe API keys
    /// </summary>
    Task<StripeKeyRotationResult> RotateKeysAsync(
        string newSecretKey,
        string newPublishableKey,
        string keyName,
        string rotatedBy,
        string reason = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get rotation history for audit purposes
    /// </summary>
    Task<List<StripeKeyRotationAuditDto>> GetRotationHistoryAsync(int limit = 50, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validate that active keys are functional
    /// </summary>
    Task<StripeKeyValidationResult> ValidateActiveKeysAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get metadata about active keys
    /// </summary>
    Task<StripeKeyMetadata> GetActiveKeyMetadataAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Trigger configuration reload (for Azure App Configuration integration)
    /// </summary>
    Task<bool> TriggerConfigurationReloadAsync();
}
