namespace NorraTia.Domain.Enums;

#region API Key Feature Permissions

/// <summary>
/// Pairs a feature section with the access level granted for that key.
/// </summary>
public class ApiKeyPermissionGrant
{
    /// <summary>
    /// The API section/feature this grant applies to.
    /// </summary>
    public ApiKeyFeatureSection Section { get; set; }

    /// <summary>
    /// The access level granted within that section.
    /// </summary>
    public ApiKeyAccessLevel AccessLevel { get; set; }

    /// <summary>
    /// Default constructor for serialization.
    /// </summary>
    public ApiKeyPermissionGrant() { }

    /// <summary>
    /// Initializes a new instance with the specified section and access level.
    /// </summary>
    public ApiKeyPermissionGrant(ApiKeyFeatureSection section, ApiKeyAccessLevel accessLevel)
    {
        // The access checks test flags, so a combined access level such as read and write
        // satisfies each matching check.
        Section = section;
        AccessLevel = accessLevel;
    }

    /// <summary>
    /// Convenience check: does this grant include read access?
    /// </summary>
    public bool CanRead => AccessLevel.HasFlag(ApiKeyAccessLevel.Read);

    /// <summary>
    /// Convenience check: does this grant include write access?
    /// </summary>
    public bool CanWrite => AccessLevel.HasFlag(ApiKeyAccessLevel.Write);

    /// <summary>
    /// Convenience check: does this grant include delete access?
    /// </summary>
    public bool CanDelete => AccessLevel.HasFlag(ApiKeyAccessLevel.Delete);
}

#endregion
