namespace NorraTia.Infrastructure.Configuration;

/// <summary>
/// Configuration options for VAPID (Voluntary Application Server Identification)
/// keys used for Web Push notifications.
/// </summary>
public class VapidOptions
{
    /// <summary>
    /// Configuration section these options bind from.
    /// </summary>
    public const string SectionName = "Vapid";

    /// <summary>
    /// Contact email or URL for push service operator identification.
    /// Format: a "mailto:" address or an "https://" URL.
    /// </summary>
    public string Subject { get; set; } = string.Empty;

    /// <summary>
    /// Base64-encoded VAPID public key for client-side push subscription.
    /// Generate with: npx web-push generate-vapid-keys
    /// </summary>
    public string PublicKey { get; set; } = string.Empty;

    /// <summary>
    /// Base64-encoded VAPID private key for server-side push signing.
    /// Keep this secret - never expose to clients.
    /// </summary>
    public string PrivateKey { get; set; } = string.Empty;

    /// <summary>
    /// Returns true if all VAPID settings are properly configured.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(Subject) &&
        !string.IsNullOrWhiteSpace(PublicKey) &&
        !string.IsNullOrWhiteSpace(PrivateKey);
}
