using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Per-org aggregate carrying the definition payloads for a decoder
/// (CV map, function-label defaults, speed-table shape, programming panes)
/// and the source blob name used to seed it. SourceFileName is the
/// Tier 2 lookup key; Manufacturer/Family/Model identify the decoder.
/// </summary>
public class DecoderDefinition : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    /// <summary>Decoder manufacturer (e.g., "LokSound", "ESU").</summary>
    public string Manufacturer { get; private set; } = string.Empty;

    /// <summary>Decoder family model line (e.g., "V5").</summary>
    public string Family { get; private set; } = string.Empty;

    /// <summary>Specific decoder model (e.g., "Select Large").</summary>
    public string Model { get; private set; } = string.Empty;

    /// <summary>CV definitions JSON (downscoped from the blob's `cvMap` per-manufacturer dict).</summary>
    public string? CvMapJson { get; private set; }

    /// <summary>Function label defaults JSON.</summary>
    public string? FunctionLabelDefaultsJson { get; private set; }

    /// <summary>Speed table shape notes JSON (programmability semantics).</summary>
    public string? SpeedTableShapeJson { get; private set; }

    /// <summary>Programming panes layout JSON (legacy-anchored control panes).</summary>
    public string? ProgrammingPanesJson { get; private set; }

    /// <summary>Blob name the data was seeded from (e.g., "drivemanager-lok-sound.json"). Tier 2 lookup key.</summary>
    public string? SourceFileName { get; private set; }

    /// <summary>
    /// Private so rows come only from Create, which enforces the required identity fields, or from
    /// materialization.
    /// </summary>
    private DecoderDefinition() { }

    public static DecoderDefinition Create(Guid organizationId, string manufacturer, string family, string model)
    {
        // Manufacturer, Family and Model must each hold non-whitespace text; the stored values are
        // trimmed, so " V5 " and "V5" are stored the same.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        if (string.IsNullOrWhiteSpace(manufacturer))
            throw new ArgumentException("Manufacturer is required.", nameof(manufacturer));
        if (string.IsNullOrWhiteSpace(family))
            throw new ArgumentException("Family is required.", nameof(family));
        if (string.IsNullOrWhiteSpace(model))
            throw new ArgumentException("Model is required.", nameof(model));

        return new DecoderDefinition
        {
            OrganizationId = organizationId,
            Manufacturer = manufacturer.Trim(),
            Family = family.Trim(),
            Model = model.Trim(),
            CreatedAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Updates the definition payload. Called by seed importer, schema-edit flow.
    /// </summary>
    public void SetDefinitionPayload(
        string? cvMapJson,
        string? functionLabelDefaultsJson,
        string? speedTableShapeJson,
        string? programmingPanesJson,
        string? sourceFileName)
    {
        // Every payload field is replaced, including with null, so a caller updating one blob must
        // pass the current values of the others or they are cleared.
        CvMapJson = cvMapJson;
        FunctionLabelDefaultsJson = functionLabelDefaultsJson;
        SpeedTableShapeJson = speedTableShapeJson;
        ProgrammingPanesJson = programmingPanesJson;
        // SourceFileName is stored as given, without trimming, so lookups by it must match the
        // exact text.
        SourceFileName = sourceFileName;
        UpdatedAt = DateTime.UtcNow;
    }
}
