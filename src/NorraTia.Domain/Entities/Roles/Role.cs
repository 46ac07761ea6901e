/*
 * Defines a role with a normalised code, a display name, a category and presentation metadata,
 * optionally scoped to an organisation. Create validates and normalises every input before
 * building the instance, and stamps CreatedAt. Later changes go through Activate, Deactivate,
 * UpdateDisplayName and UpdateMetadata, which stamp UpdatedAt.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Roles;

public class Role : BaseEntity
{
    public Guid? OrganizationId { get; private set; }
    public string Code { get; private set; } = string.Empty;
    public string DisplayName { get; private set; } = string.Empty;
    public RoleCategory Category { get; private set; }
    /// <summary>
    /// Defaults to "All". Create and UpdateMetadata keep it trimmed, non-empty and at most 256
    /// characters.
    /// </summary>
    public string EraApplicability { get; private set; } = "All";
    public bool IsActive { get; private set; } = true;
    public string? ColorHex { get; private set; }
    public string? IconRef { get; private set; }
    public string? Description { get; private set; }
    public int DisplayOrder { get; private set; }

    private Role() : base() { }

    public static Role Create(
        string code,
        string displayName,
        RoleCategory category,
        Guid? organizationId = null,
        string? eraApplicability = null,
        string? colorHex = null,
        string? iconRef = null,
        string? description = null,
        int displayOrder = 0)
    {
        // Length limits are checked on the untrimmed input. Surrounding spaces therefore count
        // toward the 64 and 128 character limits, even though they are trimmed before storing.
        if (string.IsNullOrWhiteSpace(code))
            throw new ArgumentException("Role code is required.", nameof(code));
        if (code.Length > 64) throw new ArgumentException("Role code must be 64 characters or fewer.", nameof(code));
        if (string.IsNullOrWhiteSpace(displayName))
            throw new ArgumentException("Display name is required.", nameof(displayName));
        if (displayName.Length > 128)
            throw new ArgumentException("Display name must be 128 characters or fewer.", nameof(displayName));

        // A null organisation id is accepted; only the explicit empty Guid is rejected.
        if (organizationId.HasValue && organizationId.Value == Guid.Empty)
            throw new ArgumentException("OrganizationId, when supplied, must be non-empty.", nameof(organizationId));

        // Null or empty skips the check. Any other value must be seven characters starting with
        // '#', so a whitespace-only value is rejected here rather than stored as null.
        if (!string.IsNullOrEmpty(colorHex))
        {
            // We accept the canonical "#RRGGBB" form.
            if (colorHex.Length != 7 || colorHex[0] != '#')
                throw new ArgumentException("ColorHex must be in #RRGGBB form.", nameof(colorHex));
        }

        // A null or whitespace era becomes "All"; otherwise it is trimmed, so "  Steam  " is
        // stored as "Steam".
        var normalisedEra = string.IsNullOrWhiteSpace(eraApplicability) ? "All" : eraApplicability.Trim();
        if (normalisedEra.Length > 256)
            throw new ArgumentException("EraApplicability must be 256 characters or fewer.", nameof(eraApplicability));

        // Code is trimmed and upper-cased, so " ops " becomes "OPS". ColorHex is upper-cased, so
        // "#a1b2c3" becomes "#A1B2C3". A blank icon reference or description becomes null.
        return new Role
        {
            OrganizationId = organizationId,
            Code = code.Trim().ToUpperInvariant(),
            DisplayName = displayName.Trim(),
            Category = category,
            EraApplicability = normalisedEra,
            ColorHex = string.IsNullOrWhiteSpace(colorHex) ? null : colorHex.ToUpperInvariant(),
            IconRef = string.IsNullOrWhiteSpace(iconRef) ? null : iconRef.Trim(),
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            DisplayOrder = displayOrder,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Activate()
    {
        // Returns early when already active, so UpdatedAt keeps the time of the last real change;
        // Deactivate follows the same rule.
        if (IsActive) return;
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        if (!IsActive) return;
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateDisplayName(string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
            throw new ArgumentException("Display name is required.", nameof(displayName));
        if (displayName.Length > 128)
            throw new ArgumentException("Display name must be 128 characters or fewer.", nameof(displayName));

        DisplayName = displayName.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Each argument left null keeps its current value. For colour, icon and description, an empty
    /// string clears the field to null, but a whitespace-only icon or description trims to an empty
    /// string rather than null. An empty or whitespace era throws instead. UpdatedAt is stamped
    /// even when every argument is null.
    /// </summary>
    public void UpdateMetadata(
        string? eraApplicability = null,
        string? colorHex = null,
        string? iconRef = null,
        string? description = null,
        int? displayOrder = null)
    {
        if (eraApplicability is not null)
        {
            var normalised = eraApplicability.Trim();
            if (normalised.Length == 0)
                throw new ArgumentException("EraApplicability cannot be empty; pass null to leave unchanged.", nameof(eraApplicability));
            if (normalised.Length > 256)
                throw new ArgumentException("EraApplicability must be 256 characters or fewer.", nameof(eraApplicability));
            EraApplicability = normalised;
        }

        if (colorHex is not null)
        {
            if (colorHex.Length == 0)
            {
                ColorHex = null;
            }
            else
            {
                // Same form rule as Create; the stored value is upper-cased.
                if (colorHex.Length != 7 || colorHex[0] != '#')
                    throw new ArgumentException("ColorHex must be in #RRGGBB form.", nameof(colorHex));
                ColorHex = colorHex.ToUpperInvariant();
            }
        }

        if (iconRef is not null) IconRef = iconRef.Length == 0 ? null : iconRef.Trim();
        if (description is not null) Description = description.Length == 0 ? null : description.Trim();
        if (displayOrder.HasValue) DisplayOrder = displayOrder.Value;

        UpdatedAt = DateTime.UtcNow;
    }
}
