namespace NorraTia.Application.Attributes;

/// <summary>
/// Marks a feature (type, method, or plugin entry) as requiring at least the
/// specified AST schema version to function.
/// </summary>
[AttributeUsage(
    AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property,
    AllowMultiple = false)]
public class RequiresSchemaVersionAttribute : Attribute
{
    /// <summary>
    /// Minimum AST schema version required. Must be >= 1.
    /// </summary>
    public int MinSchemaVersion { get; }

    /// <summary>
    /// Optional human-readable explanation.
    /// E.g. "Heat fingerprint requires v2.2 axle defects extension"
    /// </summary>
    public string Reason { get; set; }

    /// <summary>
    /// A version below 1 throws at construction, which for attributes happens when the attribute is
    /// read through reflection.
    /// </summary>
    public RequiresSchemaVersionAttribute(int minSchemaVersion)
    {
        // Zero and negative versions are rejected; 1 is the lowest accepted version.
        if (minSchemaVersion < 1)
        {
            throw new ArgumentException(
                "Schema version must be >= 1",
                nameof(minSchemaVersion));
        }

        MinSchemaVersion = minSchemaVersion;
    }
}
