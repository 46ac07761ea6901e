using System.Security.Cryptography;
using System.Text;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// API key entity that stores only a SHA-256 hash of the generated secret plus its first eight
/// characters; the plain key is handed back once by Create and is never kept on the entity.
/// </summary>
public class ApiKey : BaseEntity
{
    public string Name { get; private set; } = string.Empty;
    public string KeyHash { get; private set; } = string.Empty;
    public string KeyPrefix { get; private set; } = string.Empty;
    public Guid UserId { get; private set; }
    public Guid OrganizationId { get; private set; }
    public ApiKeyScope Scope { get; private set; }
    public DateTime ExpiresAt { get; private set; }
    public DateTime? LastUsedAt { get; private set; }
    public bool IsActive { get; private set; }
    public string? Description { get; private set; }
    public List<string> Permissions { get; private set; } = new();
    public string? IpWhitelist { get; private set; }
    public int UsageCount { get; private set; }
    public int RateLimitPerHour { get; private set; }
    
    // Comprehensive feature-level access control
    public string? FeaturePermissions { get; private set; } // JSON: {"Assets":"Read","Inspections":"Write",...}

    // EF Core constructor
    private ApiKey() 
    { 
        // Initialize required string properties to satisfy compiler
        Name = string.Empty;
        KeyHash = string.Empty;
        KeyPrefix = string.Empty;
    }

    /// <summary>
    /// Rejects a blank name, empty user or organization IDs and an expiry that is not strictly
    /// after the current UTC time; the rate limit is clamped rather than rejected. Returns the new
    /// key together with its plain value, which the caller must hand to the client.
    /// </summary>
    public static (ApiKey ApiKey, string PlainKey) Create(
        string name,
        Guid userId,
        Guid organizationId,
        ApiKeyScope scope,
        DateTime expiresAt,
        string? description = null,
        List<string>? permissions = null,
        string? ipWhitelist = null,
        int rateLimitPerHour = 1000)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("API key name is required", nameof(name));
        
        if (userId == Guid.Empty)
            throw new ArgumentException("User ID is required", nameof(userId));

        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));

        if (expiresAt <= DateTime.UtcNow)
            throw new ArgumentException("Expiration date must be in the future", nameof(expiresAt));

        // Generate secure random key
        var keyBytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(keyBytes);
        }
        
        // Generate URL-safe base64 key without padding
        var apiKey = Convert.ToBase64String(keyBytes)
            .Replace("+", "-")
            .Replace("/", "_")
            .Replace("=", "");

        // Hash the key for storage
        var keyHash = HashKey(apiKey);
        // Taking 8 characters is always in range, since 32 random bytes encode to 43 characters
        // once the padding is removed.
        var keyPrefix = apiKey[..8]; // First 8 chars for identification

        return (new ApiKey
        {
            Name = name.Trim(),
            KeyHash = keyHash,
            KeyPrefix = keyPrefix,
            UserId = userId,
            OrganizationId = organizationId,
            Scope = scope,
            ExpiresAt = expiresAt,
            IsActive = true,
            Description = description?.Trim(),
            Permissions = permissions ?? new List<string>(),
            IpWhitelist = ipWhitelist?.Trim(),
            RateLimitPerHour = Math.Max(1, Math.Min(rateLimitPerHour, 10000)),
            UsageCount = 0,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        }, apiKey);
    }

    /// <summary>
    /// The salted SHA256 hash (Base64) that Create stores as KeyHash; a presented key is looked up by it.
    /// </summary>
    public static string HashKey(string plainKey) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(plainKey + "salt")));

    /// <summary>
    /// Increments without a bound check, so a key used past int.MaxValue times would overflow.
    /// </summary>
    public void UpdateUsage()
    {
        UsageCount++;
        LastUsedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Does nothing on an expired key, so an expired key can never be reactivated without a new
    /// expiry.
    /// </summary>
    public void Reactivate()
    {
        if (ExpiresAt > DateTime.UtcNow)
        {
            IsActive = true;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Computed from the clock on every read and not stored; IsActive stays true after expiry
    /// unless Deactivate is called.
    /// </summary>
    public bool IsExpired => ExpiresAt <= DateTime.UtcNow;

    /// <summary>
    /// Allows every address when no whitelist is set or when the client IP is null or empty;
    /// otherwise the comparison is an exact, case-sensitive string match per entry, or "*" allows
    /// all.
    /// </summary>
    public bool IsValidForIp(string? clientIp)
    {
        if (string.IsNullOrEmpty(IpWhitelist) || string.IsNullOrEmpty(clientIp))
            return true;

        var allowedIps = IpWhitelist.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(ip => ip.Trim())
            .ToList();

        return allowedIps.Contains(clientIp) || allowedIps.Contains("*");
    }

    /// <summary>
    /// A FullAccess scope bypasses the list; otherwise the name must match an entry, ignoring case.
    /// </summary>
    public bool HasPermission(string permission)
    {
        if (Scope == ApiKeyScope.FullAccess)
            return true;

        return Permissions.Contains(permission, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks if the API key has the required access level for a specific feature section.
    /// </summary>
    public bool HasFeatureAccess(ApiKeyFeatureSection section, ApiKeyAccessLevel requiredAccess)
    {
        if (Scope == ApiKeyScope.FullAccess)
            return true;

        // No feature JSON means no feature access for keys that are not FullAccess.
        if (string.IsNullOrEmpty(FeaturePermissions))
            return false;

        try
        {
            // Parse JSON: {"Assets":"Read","Inspections":"Write"}
            var permissions = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(FeaturePermissions);
            if (permissions == null)
                return false;

            // Lookup uses the enum member name, which matches the keys written by
            // SetFeaturePermissions; renaming a section enum member orphans stored grants.
            var sectionKey = section.ToString();
            if (!permissions.TryGetValue(sectionKey, out var grantedAccessStr))
                return false;

            // Parsing ignores case here, while GetFeaturePermissions parses case-sensitively, so
            // the two can disagree on "read" versus "Read".
            if (!Enum.TryParse<ApiKeyAccessLevel>(grantedAccessStr, true, out var grantedAccess))
                return false;

            // Check if granted permission contains the required access (using bitwise AND)
            return grantedAccess.HasFlag(requiredAccess);
        }
        catch
        {
            // If JSON parsing fails, deny access
            return false;
        }
    }

    /// <summary>
    /// Sets feature-level permissions using a dictionary of section -> access level.
    /// Example: { "Assets" -> Read, "Inspections" -> Write }
    /// </summary>
    public void SetFeaturePermissions(Dictionary<ApiKeyFeatureSection, ApiKeyAccessLevel> permissions)
    {
        // A flags value such as Read|Write is stored as its ToString form, which Enum.TryParse
        // reads back as the combined value.
        var jsonDict = permissions.ToDictionary(
            kvp => kvp.Key.ToString(),
            kvp => kvp.Value.ToString()
        );

        FeaturePermissions = System.Text.Json.JsonSerializer.Serialize(jsonDict);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Gets all configured feature permissions as a dictionary.
    /// </summary>
    public Dictionary<ApiKeyFeatureSection, ApiKeyAccessLevel> GetFeaturePermissions()
    {
        if (string.IsNullOrEmpty(FeaturePermissions))
            return new Dictionary<ApiKeyFeatureSection, ApiKeyAccessLevel>();

        try
        {
            var jsonDict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(FeaturePermissions);
            if (jsonDict == null)
                return new Dictionary<ApiKeyFeatureSection, ApiKeyAccessLevel>();

            // Entries whose section or level fails to parse are dropped silently instead of
            // failing the whole read.
            return jsonDict
                .Where(kvp => Enum.TryParse<ApiKeyFeatureSection>(kvp.Key, out _) 
                           && Enum.TryParse<ApiKeyAccessLevel>(kvp.Value, out _))
                .ToDictionary(
                    kvp => Enum.Parse<ApiKeyFeatureSection>(kvp.Key),
                    kvp => Enum.Parse<ApiKeyAccessLevel>(kvp.Value)
                );
        }
        catch
        {
            return new Dictionary<ApiKeyFeatureSection, ApiKeyAccessLevel>();
        }
    }
}
