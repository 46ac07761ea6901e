using System.ComponentModel.DataAnnotations;

namespace NorraTia.Application.Contracts.Stripe;

/// <summary>
/// Request model for Stripe key rotation
/// </summary>
public class StripeKeyRotationRequest
{
    /// <summary>
    /// New secret key (must start with sk_)
    /// </summary>
    [Required]
    public string SecretKey { get; set; } = string.Empty;
    
    /// <summary>
    /// New publishable key (must start with pk_)
    /// </summary>
    [Required]
    public string PublishableKey { get; set; } = string.Empty;
    
    /// <summary>
    /// Identifier for this key configuration
    /// </summary>
    [Required]
    public string KeyName { get; set; } = string.Empty;
    
    /// <summary>
    /// Optional reason for key rotation
    /// </summary>
    public string? Reason { get; set; }
}

/// <summary>
/// Response model for Stripe key rotation
/// </summary>
public class StripeKeyRotationResponse
{
    /// <summary>
    /// Whether the operation was successful
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// Error message if operation failed
    /// </summary>
    public string? Error { get; set; }
    
    /// <summary>
    /// Audit record ID
    /// </summary>
    public int? AuditRecordId { get; set; }
    
    /// <summary>
    /// Key name that was rotated
    /// </summary>
    public string? KeyName { get; set; }
    
    /// <summary>
    /// Timestamp of rotation
    /// </summary>
    public DateTime? RotatedAt { get; set; }
}

/// <summary>
/// Response model for key validation
/// </summary>
public class StripeKeyValidationResponse
{
    /// <summary>
    /// Validation result
    /// </summary>
    public NorraTia.Application.Interfaces.StripeKeyValidationResult Result { get; set; } = new();
}

/// <summary>
/// Response model for key metadata
/// </summary>
public class StripeKeyMetadataResponse
{
    /// <summary>
    /// Key metadata
    /// </summary>
    public NorraTia.Application.Interfaces.StripeKeyMetadata? Metadata { get; set; }
}

/// <summary>
/// Response model for configuration reload
/// </summary>
public class StripeKeyReloadResponse
{
    /// <summary>
    /// Whether reload was successful
    /// </summary>
    public bool Success { get; set; }
}
