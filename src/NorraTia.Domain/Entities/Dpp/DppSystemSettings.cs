/*
 * Holds the platform-wide integration setup for one platform: the OAuth client id, an encrypted
 * client secret, an optional encrypted developer token, extra configuration, an enabled flag and
 * the last connection test result. It does not derive from BaseEntity, so it carries its own Id,
 * audit timestamps and user names. Secrets arrive already encrypted, and this class only stores
 * them.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// System-level settings for platform integrations (encrypted credentials storage)
/// </summary>
public class DppSystemSettings
{
    public Guid Id { get; private set; }
    public DppPlatform Platform { get; private set; }

    // OAuth Client Credentials (encrypted)
    public string? ClientId { get; private set; }
    public string? ClientSecretEncrypted { get; private set; }

    // Additional credentials (encrypted)
    public string? DeveloperTokenEncrypted { get; private set; }

    // Platform-specific additional configuration
    public string? AdditionalConfig { get; private set; }

    // Status
    public bool IsEnabled { get; private set; }

    // Audit
    public DateTime CreatedAt { get; private set; }
    public string? CreatedBy { get; private set; }
    public DateTime? UpdatedAt { get; private set; }
    public string? UpdatedBy { get; private set; }

    // Health check status
    public DateTime? LastTestedAt { get; private set; }
    public string? LastTestResult { get; private set; }
    public string? LastTestError { get; private set; }

    // Private constructor for EF Core
    private DppSystemSettings() { }

    public static DppSystemSettings Create(DppPlatform platform, string? createdBy = null)
    {
        // Creates settings that are enabled from the start but hold no credentials, so
        // HasCredentials stays false until SetCredentials is called.
        return new DppSystemSettings
        {
            Id = Guid.NewGuid(),
            Platform = platform,
            IsEnabled = true,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    public void SetCredentials(string clientId, string clientSecretEncrypted, string? updatedBy = null)
    {
        ClientId = clientId;
        ClientSecretEncrypted = clientSecretEncrypted;
        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }

    public void SetDeveloperToken(string developerTokenEncrypted, string? updatedBy = null)
    {
        DeveloperTokenEncrypted = developerTokenEncrypted;
        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }

    public void SetAdditionalConfig(string config, string? updatedBy = null)
    {
        AdditionalConfig = config;
        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }

    /// <summary>
    /// Disabling keeps the stored credentials and token.
    /// </summary>
    public void SetEnabled(bool enabled, string? updatedBy = null)
    {
        IsEnabled = enabled;
        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }

    /// <summary>
    /// Does not change UpdatedAt or UpdatedBy, so a test leaves the audit fields as they were. A
    /// success clears any earlier error text and ignores errorMessage.
    /// </summary>
    public void RecordTestResult(bool success, string? errorMessage = null)
    {
        LastTestedAt = DateTime.UtcNow;
        LastTestResult = success ? "Success" : "Failed";
        LastTestError = success ? null : errorMessage;
    }

    /// <summary>
    /// Both the client id and the encrypted secret must be non-empty, so an id set with an empty
    /// secret still counts as missing.
    /// </summary>
    public bool HasCredentials => !string.IsNullOrEmpty(ClientId) && !string.IsNullOrEmpty(ClientSecretEncrypted);

    public bool HasDeveloperToken => !string.IsNullOrEmpty(DeveloperTokenEncrypted);
}
