namespace NorraTia.Application.Services;

/// <summary>
/// Result of integration validation
/// </summary>
public class IntegrationValidationResult
{
    /// <summary>
    /// Whether the validation was successful
    /// </summary>
    public bool IsValid { get; set; }
    
    /// <summary>
    /// Error message if validation failed
    /// </summary>
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// Validation metadata (e.g., repository info, connection details)
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new();
    
    /// <summary>
    /// Create success result
    /// </summary>
    public static IntegrationValidationResult Success(Dictionary<string, object>? metadata = null)
    {
        // A null metadata argument is replaced with an empty dictionary, so Metadata is never null
        // on a success result.
        return new IntegrationValidationResult
        {
            IsValid = true,
            Metadata = metadata ?? new Dictionary<string, object>()
        };
    }
    
    /// <summary>
    /// Create failure result
    /// </summary>
    public static IntegrationValidationResult Failure(string errorMessage)
    {
        // A failure result carries an empty Metadata dictionary from its property initializer.
        return new IntegrationValidationResult
        {
            IsValid = false,
            ErrorMessage = errorMessage
        };
    }
}
