namespace NorraTia.Application.Interfaces;

/// <summary>
/// Summary of Stripe key metadata (without exposing actual keys).
/// </summary>
public class StripeKeyMetadata
{
    /// <summary>
    /// Name of the key.
    /// </summary>
    public string KeyName { get; set; } = string.Empty;
    
    /// <summary>
    /// Last 4 characters of the secret key.
    /// </summary>
    public string? SecretKeySuffix { get; set; }
    
    /// <summary>
    /// Last 4 characters of the publishable key.
    /// </summary>
    public string? PublishableKeySuffix { get; set; }
    
    /// <summary>
    /// Last rotation date.
    /// </summary>
    public DateTime? LastRotationDate { get; set; }
    
    /// <summary>
    /// User who performed the last rotation.
    /// </summary>
    public string? LastRotatedBy { get; set; }
    
    /// <summary>
    /// Whether encrypted secret is stored.
    /// </summary>
    public bool HasEncryptedSecret { get; set; }
}
