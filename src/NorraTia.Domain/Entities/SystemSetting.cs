namespace NorraTia.Domain.Entities;

/// <summary>
/// System-wide configuration setting stored in key-value format.
/// Used for application settings like SendGrid API key, default email settings, etc.
/// </summary>
public class SystemSetting
{
    /// <summary>
    /// Unique identifier (auto-increment integer key)
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Setting key (unique identifier, e.g., "SendGridApiKey", "DefaultReplyTo")
    /// </summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Setting value (encrypted for sensitive data)
    /// </summary>
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// Setting category (e.g., "SendGrid", "Email", "ApiKeys")
    /// </summary>
    public string Category { get; set; } = string.Empty;

    /// <summary>
    /// Description of what this setting does
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Whether this setting is encrypted (for sensitive data like API keys)
    /// </summary>
    public bool IsEncrypted { get; set; }

    /// <summary>
    /// When this setting was last modified
    /// </summary>
    public DateTime LastModifiedDate { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Email of admin who last modified this setting
    /// </summary>
    public string? LastModifiedBy { get; set; }

    /// <summary>
    /// Creation date
    /// </summary>
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
}
