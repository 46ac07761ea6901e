/*
 * Holds optional JSON appearance data for one aspect code of one mast type within an organization.
 * It is created through Create's checks and afterwards changed only through SetAppearance.
 */
using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class MastAppearance : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid MastTypeId { get; private set; }
    public string AspectCode { get; private set; } = string.Empty;
    public string? AppearanceJson { get; private set; }

    private MastAppearance() { }

    public static MastAppearance Create(Guid organizationId, Guid mastTypeId, string aspectCode, string? appearanceJson = null)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        if (mastTypeId == Guid.Empty) throw new ArgumentException("MastTypeId is required.", nameof(mastTypeId));
        if (string.IsNullOrWhiteSpace(aspectCode)) throw new ArgumentException("AspectCode is required.", nameof(aspectCode));

        // The aspect code is trimmed, and the JSON is stored without being parsed.
        return new MastAppearance
        {
            OrganizationId = organizationId,
            MastTypeId = mastTypeId,
            AspectCode = aspectCode.Trim(),
            AppearanceJson = appearanceJson,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Replaces the JSON exactly as given, null included, and stamps UpdatedAt.
    /// </summary>
    public void SetAppearance(string? appearanceJson)
    {
        AppearanceJson = appearanceJson;
        UpdatedAt = DateTime.UtcNow;
    }
}
