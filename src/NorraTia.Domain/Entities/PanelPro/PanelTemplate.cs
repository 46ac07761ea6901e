/*
 * Holds a reusable starting point for a panel: a name, panel type, optional description and
 * thumbnail, and the template content as one JSON string, plus counts of tracks, turnouts and
 * signals. The JSON must be non-blank but is never parsed here. The class has no tenant interface,
 * and Create leaves OrganizationId null. Changes go through Update, and Delete is a one-time soft
 * delete.
 */
using NorraTia.Domain.Enums.PanelPro;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.PanelPro;

/// <summary>
/// Templates for quick panel generation (OS_Yard, MainLine, Interlocking, etc.)
/// </summary>
public class PanelTemplate : BaseEntity
{
    // Template Identity
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public string? ThumbnailUrl { get; private set; }
    public PanelType PanelType { get; private set; }
    /// <summary>Owning organization; null for a template every organization may use.</summary>
    public Guid? OrganizationId { get; private set; }
    
    // Template Configuration (JSON)
    public string TemplateDataJson { get; private set; } = string.Empty;
    
    // Usage Statistics
    public int TrackCount { get; private set; }
    public int TurnoutCount { get; private set; }
    public int SignalCount { get; private set; }

    // Private constructor for EF Core
    private PanelTemplate() { }

    /// <summary>
    /// The counts are stored as given and are not checked against the JSON or for negative values.
    /// Description and thumbnail can only be set later, through Update.
    /// </summary>
    public static PanelTemplate Create(
        string name,
        PanelType panelType,
        string templateDataJson,
        int trackCount = 0,
        int turnoutCount = 0,
        int signalCount = 0)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Template name is required", nameof(name));

        if (string.IsNullOrWhiteSpace(templateDataJson))
            throw new ArgumentException("Template data is required", nameof(templateDataJson));

        return new PanelTemplate
        {
            Name = name,
            PanelType = panelType,
            TemplateDataJson = templateDataJson,
            TrackCount = trackCount,
            TurnoutCount = turnoutCount,
            SignalCount = signalCount,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Replaces the text fields and the JSON together. The panel type and the three counts stay as
    /// they were set at creation.
    /// </summary>
    public void Update(
        string name,
        string? description,
        string? thumbnailUrl,
        string templateDataJson)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Template name is required", nameof(name));

        if (string.IsNullOrWhiteSpace(templateDataJson))
            throw new ArgumentException("Template data is required", nameof(templateDataJson));

        Name = name;
        Description = description;
        ThumbnailUrl = thumbnailUrl;
        TemplateDataJson = templateDataJson;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Throws if the template is already soft-deleted.
    /// </summary>
    public void Delete()
    {
        if (DeletedAt.HasValue)
            throw new InvalidOperationException("Template is already deleted");

        DeletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
