using System.Security.Cryptography;
using System.Text;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// A platform feature switch. It applies in one environment or in "All"; a rollout percentage
/// between 1 and 99 turns it on for that share of users, picked by a stable hash of the flag key
/// and user id (0 or 100 means every user).
/// </summary>
public class FeatureFlag : BaseEntity
{
    public const string AllEnvironments = "All";

    public string Key { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public bool IsEnabled { get; private set; }
    public int RolloutPercentage { get; private set; }
    public string Category { get; private set; } = "Core";
    public string Environment { get; private set; } = AllEnvironments;

    private FeatureFlag() { }

    public static FeatureFlag Create(
        string key,
        string name,
        string? description,
        bool isEnabled,
        int rolloutPercentage,
        string category,
        string environment,
        string createdBy)
    {
        // Key and name are trimmed; blank values are rejected.
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Key is required", nameof(key));
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required", nameof(name));
        CheckPercentage(rolloutPercentage);

        return new FeatureFlag
        {
            Key = key.Trim(),
            Name = name.Trim(),
            Description = description,
            IsEnabled = isEnabled,
            RolloutPercentage = rolloutPercentage,
            Category = string.IsNullOrWhiteSpace(category) ? "Core" : category,
            Environment = string.IsNullOrWhiteSpace(environment) ? AllEnvironments : environment,
            CreatedBy = createdBy,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// IsEnabled is checked first. An Environment of "All", in any case, matches every environment,
    /// and the match ignores case.
    /// </summary>
    public bool IsEnabledForEnvironment(string environment) =>
        IsEnabled
        && (string.Equals(Environment, AllEnvironments, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Environment, environment, StringComparison.OrdinalIgnoreCase));

    public bool IsEnabledForUser(Guid userId, string environment)
    {
        if (!IsEnabledForEnvironment(environment))
            return false;
        // 0 also means every user, not none. Use Disable to turn the flag off.
        if (RolloutPercentage is <= 0 or >= 100)
            return true;

        // Input is "<key>:" followed by the user id as 32 hex digits without hyphens. A user gets
        // the same answer while the key and percentage stay the same, and no method changes Key
        // after Create.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{Key}:{userId:N}"));
        // The first four hash bytes give a bucket from 0 to 99. At 25%, buckets 0 to 24 are on, so
        // raising the percentage keeps every user who was already on.
        return BitConverter.ToUInt32(hash, 0) % 100 < RolloutPercentage;
    }

    public void Update(string name, string? description, string category, string updatedBy)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required", nameof(name));

        Name = name.Trim();
        Description = description;
        Category = category;
        Touch(updatedBy);
    }

    public void Toggle(string updatedBy)
    {
        IsEnabled = !IsEnabled;
        Touch(updatedBy);
    }

    public void Enable(string updatedBy)
    {
        IsEnabled = true;
        Touch(updatedBy);
    }

    public void Disable(string updatedBy)
    {
        IsEnabled = false;
        Touch(updatedBy);
    }

    public void SetRolloutPercentage(int percentage, string updatedBy)
    {
        CheckPercentage(percentage);
        RolloutPercentage = percentage;
        Touch(updatedBy);
    }

    /// <summary>
    /// A blank environment falls back to "All", as in Create.
    /// </summary>
    public void SetEnvironment(string environment, string updatedBy)
    {
        Environment = string.IsNullOrWhiteSpace(environment) ? AllEnvironments : environment;
        Touch(updatedBy);
    }

    /// <summary>
    /// Both ends are allowed; 0 and 100 each mean every user in IsEnabledForUser.
    /// </summary>
    private static void CheckPercentage(int percentage)
    {
        if (percentage is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(percentage), "Rollout percentage must be between 0 and 100");
    }

    private void Touch(string updatedBy)
    {
        UpdatedBy = updatedBy;
        UpdatedAt = DateTime.UtcNow;
    }
}
