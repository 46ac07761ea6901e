using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Maps an RSP commodity code to another scheme's commodity code. Many rows per RSP code.
///
/// IsRedistributable records whether the source's terms allow the mapping to be redistributed.
/// </summary>
public class CommodityCrosswalk : BaseEntity, IModelerOverrideEntity
{
    // Null = platform-global (imported data). Set = a per-customer modeler addition.
    public Guid? OrganizationId { get; set; }

    public string RspCode { get; private set; } = string.Empty;
    public CommodityCodeScheme Scheme { get; private set; }

    /// <summary>The other scheme's commodity code.</summary>
    public string ExternalCode { get; private set; } = string.Empty;

    public CrosswalkMatchLevel MatchLevel { get; private set; }
    public bool IsRedistributable { get; private set; }

    private CommodityCrosswalk() { }

    public static CommodityCrosswalk Create(
        string rspCode,
        CommodityCodeScheme scheme,
        string externalCode,
        CrosswalkMatchLevel matchLevel,
        bool isRedistributable,
        Guid? organizationId = null)
    {
        // Only leaf codes can be mapped; category- or subcategory-level codes are rejected.
        if (!NorraTia.Domain.ValueObjects.RspCommodityCode.TryParse(rspCode, out var parsed) ||
            !parsed.IsLeaf)
            throw new ArgumentException("RspCode must be a leaf RSP commodity code (CC.SSS.VV).", nameof(rspCode));
        if (string.IsNullOrWhiteSpace(externalCode))
            throw new ArgumentException("ExternalCode is required.", nameof(externalCode));

        // OrganizationId stays null for imported global rows; no uniqueness check per scheme is
        // made here.
        return new CommodityCrosswalk
        {
            OrganizationId = organizationId,
            RspCode = parsed.ToString(),
            Scheme = scheme,
            ExternalCode = externalCode.Trim(),
            MatchLevel = matchLevel,
            IsRedistributable = isRedistributable,
            CreatedAt = DateTime.UtcNow,
        };
    }
}
