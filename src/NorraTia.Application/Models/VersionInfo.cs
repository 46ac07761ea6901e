namespace NorraTia.Application.Models;

/// <summary>
/// Version information for the API, including schema compatibility.
/// </summary>
public class VersionInfo
{
    /// <summary>
    /// The full application version.
    /// </summary>
    public string AppVersion { get; set; } = "0.0.0.0";
    
    /// <summary>
    /// Display version without build number.
    /// </summary>
    public string DisplayVersion { get; set; } = "0.0.0";
    
    /// <summary>
    /// Short Git SHA.
    /// </summary>
    public string GitSha { get; set; } = "unknown";
    
    /// <summary>
    /// Full Git SHA.
    /// </summary>
    public string GitShaFull { get; set; } = "unknown";
    
    /// <summary>
    /// Current schema version.
    /// </summary>
    public int SchemaVersion { get; set; }
    
    /// <summary>
    /// Minimum schema version the client needs.
    /// </summary>
    public int MinSchemaVersion { get; set; }
    
    /// <summary>
    /// Build timestamp (UTC).
    /// </summary>
    public DateTime BuildDate { get; set; }
    
    /// <summary>
    /// Environment name.
    /// </summary>
    public string Environment { get; set; } = "Unknown";
    
    /// <summary>
    /// Whether the backend schema is compatible with this client.
    /// </summary>
    public bool SchemaCompatible { get; set; }
    
    /// <summary>
    /// Human-readable message if incompatible.
    /// </summary>
    public string CompatibilityMessage { get; set; } = string.Empty;
    
    /// <summary>
    /// Applied migration description.
    /// </summary>
    public string? SchemaDescription { get; set; }
    
    /// <summary>
    /// When the current schema was applied.
    /// </summary>
    public DateTime? SchemaAppliedDate { get; set; }
    
    /// <summary>
    /// .NET runtime version.
    /// </summary>
    public string RuntimeVersion { get; set; } = "Unknown";
}
