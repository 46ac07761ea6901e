/*
 * Holds the registration record for one imported dataset: its key, display name, license,
 * attribution and whether its data may be persisted. Create requires a non-blank key, name,
 * license and attribution, and fixes the key and the owning organization. Update checks the same
 * text fields again and overwrites the rest, leaving SourceKey, OrganizationId and CreatedAt as
 * they were set at creation.
 */
using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Economy;

/// <summary>
/// Metadata for an imported source dataset, with its licensing and persistability recorded
/// per source. Typed columns rather than a JSON blob so querying "which imported sources
/// cannot be committed to git" is a WHERE clause.
/// </summary>
public class DataSourceRegistration : BaseEntity, IModelerOverrideEntity
{
    /// <summary>
    /// Set only by Create; Update takes no key, so a registration's key stays fixed for its
    /// lifetime.
    /// </summary>
    public string SourceKey { get; private set; } = string.Empty;
    public string DisplayName { get; private set; } = string.Empty;
    public string? Publisher { get; private set; }
    public string License { get; private set; } = string.Empty;
    public string? LicenseUrl { get; private set; }
    public string? SourceUrl { get; private set; }
    /// <summary>False where the license forbids committing the actual data — the data must be
    /// treated as fetch-at-import-only and never written into a committed file.</summary>
    public bool IsPersistable { get; private set; }
    public string? AccessNotes { get; private set; }
    public string AttributionText { get; private set; } = string.Empty;
    /// <summary>
    /// Null is allowed. Create rejects a supplied Guid.Empty, and Update never changes this value.
    /// </summary>
    public Guid? OrganizationId { get; private set; }

    private DataSourceRegistration() { }

    public static DataSourceRegistration Create(string sourceKey, string displayName, string license,
        string attributionText, bool isPersistable, string? publisher = null, string? licenseUrl = null,
        string? sourceUrl = null, string? accessNotes = null, Guid? organizationId = null)
    {
        if (string.IsNullOrWhiteSpace(sourceKey)) throw new ArgumentException("SourceKey required", nameof(sourceKey));
        if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("DisplayName required", nameof(displayName));
        if (string.IsNullOrWhiteSpace(license)) throw new ArgumentException("License required", nameof(license));
        if (string.IsNullOrWhiteSpace(attributionText)) throw new ArgumentException("AttributionText required", nameof(attributionText));
        // The pattern match only fires when a value is present, so null passes, while Guid.Empty
        // throws rather than being stored as an owner.
        if (organizationId is Guid org && org == Guid.Empty) throw new ArgumentException("OrganizationId, when supplied, must be non-empty.", nameof(organizationId));
        return new DataSourceRegistration
        {
            SourceKey = sourceKey,
            DisplayName = displayName,
            License = license,
            AttributionText = attributionText,
            IsPersistable = isPersistable,
            Publisher = publisher,
            LicenseUrl = licenseUrl,
            SourceUrl = sourceUrl,
            AccessNotes = accessNotes,
            OrganizationId = organizationId,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Every optional argument is written unconditionally. For example, calling Update(name,
    /// license, text, true) with no publisher clears an existing Publisher, LicenseUrl, SourceUrl
    /// and AccessNotes to null.
    /// </summary>
    public void Update(string displayName, string license, string attributionText, bool isPersistable,
        string? publisher = null, string? licenseUrl = null, string? sourceUrl = null, string? accessNotes = null)
    {
        if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("DisplayName required", nameof(displayName));
        if (string.IsNullOrWhiteSpace(license)) throw new ArgumentException("License required", nameof(license));
        if (string.IsNullOrWhiteSpace(attributionText)) throw new ArgumentException("AttributionText required", nameof(attributionText));
        DisplayName = displayName;
        License = license;
        AttributionText = attributionText;
        // IsPersistable is overwritten on each update, so a source's persistability can change
        // after creation.
        IsPersistable = isPersistable;
        Publisher = publisher;
        LicenseUrl = licenseUrl;
        SourceUrl = sourceUrl;
        AccessNotes = accessNotes;
        UpdatedAt = DateTime.UtcNow;
    }
}
