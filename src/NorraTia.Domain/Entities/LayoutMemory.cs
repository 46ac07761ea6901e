/*
 * Holds a named memory value for a layout, created with a value type and an optional default that
 * also becomes the starting current value. SetValue overwrites the current value as a string, and
 * Reset copies the default back. No method changes the default, so it stays as set at Create.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// JMRI Memory — a named, variable-like value with an optional default.
/// </summary>
public class LayoutMemory : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;

    public string? UserName { get; private set; }
    public string? Comment { get; private set; }
    public string SystemName { get; private set; } = string.Empty;
    public string ValueType { get; private set; } = "String"; // String, Integer, Float, Boolean, etc.
    public string? CurrentValue { get; private set; }
    public string? DefaultValue { get; private set; }
    public string? JmriImportId { get; private set; }
    public string? Metadata { get; private set; }

    private LayoutMemory() { } // EF Core

    public static LayoutMemory Create(Guid layoutId, Guid organizationId, string systemName, string? userName = null, string valueType = "String", string? defaultValue = null)
    {
        if (layoutId == Guid.Empty)
            throw new ArgumentException("Layout ID is required", nameof(layoutId));
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));
        if (string.IsNullOrWhiteSpace(systemName))
            throw new ArgumentException("System name is required", nameof(systemName));

        // CurrentValue starts equal to DefaultValue. A memory created with default "0" reads "0"
        // before any SetValue call, and reads null when no default is given.
        return new LayoutMemory
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            SystemName = systemName,
            UserName = userName,
            ValueType = valueType,
            DefaultValue = defaultValue,
            CurrentValue = defaultValue,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void UpdateNames(string? userName, string? comment)
    {
        UserName = userName;
        Comment = comment;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetValue(string value)
    {
        // The value is stored as given; it is not parsed or checked against ValueType, so "abc" is
        // accepted for an Integer memory.
        CurrentValue = value;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Reset()
    {
        // Restores the default from creation time, which is null if none was given.
        CurrentValue = DefaultValue;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Set JMRI import ID for tracking
    /// </summary>
    public void SetJmriImportId(string jmriImportId)
    {
        JmriImportId = jmriImportId;
        UpdatedAt = DateTime.UtcNow;
    }
}
