namespace NorraTia.Application.Interfaces;

/// <summary>
/// Result of a Stripe key rotation operation.
/// </summary>
public class StripeKeyRotationResult
{
    /// <summary>
    /// Whether the rotation was successful.
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// Error message if rotation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// Audit record ID if a record was created.
    /// </summary>
    public int? AuditRecordId { get; set; }
    
    /// <summary>
    /// New key name if a new key was generated.
    /// </summary>
    public string? NewKeyName { get; set; }
    
    /// <summary>
    /// Timestamp of the rotation.
    /// </summary>
    public DateTime? RotationTimestamp { get; set; }
}

/// <summary>
/// Result of a Stripe API key validation.
/// </summary>
public class StripeKeyValidationResult
{
    /// <summary>
    /// Whether the keys are valid.
    /// </summary>
    public bool IsValid { get; set; }
    
    /// <summary>
    /// Error message if validation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// Whether the secret key is valid.
    /// </summary>
    public bool? SecretKeyValid { get; set; }
    
    /// <summary>
    /// Whether the publishable key is valid.
    /// </summary>
    public bool? PublishableKeyValid { get; set; }
    
    /// <summary>
    /// Stripe account ID associated with the key.
    /// </summary>
    public string? StripeAccountId { get; set; }
    
    /// <summary>
    /// Timestamp of validation.
    /// </summary>
    public DateTime ValidationTimestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Information about a Stripe key rotation audit record.
/// </summary>
public class StripeKeyRotationAuditDto
{
    /// <summary>
    /// Audit record ID.
    /// </summary>
    public int Id { get; set; }
    
    /// <summary>
    /// Name of the rotated key.
    /// </summary>
    public string KeyName { get; set; } = string.Empty;
    
    /// <summary>
    /// User who initiated the rotation.
    /// </summary>
    public string RotatedBy { get; set; } = string.Empty;
    
    /// <summary>
    /// Reason for rotation.
    /// </summary>
    public string? Reason { get; set; }
    
    /// <summary>
    /// Date of rotation.
    /// </summary>
    public DateTime RotationDate { get; set; }
    
    /// <summary>
    /// Whether the rotation was successful.
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// Error message if rotation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }
}
