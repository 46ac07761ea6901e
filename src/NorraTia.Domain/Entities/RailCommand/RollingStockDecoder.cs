/*
 * Assigns a decoder profile and DCC address to one piece of rolling stock, with optional
 * transponder details for detection. Create requires the three IDs but stores dccAddress as given.
 * SetTransponder is the only mutator, and it checks the detection system name against a fixed
 * list.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class RollingStockDecoder : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid RollingStockId { get; private set; }
    public Guid DecoderProfileId { get; private set; }
    public int DccAddress { get; private set; }
    public string? CustomFunctionsJson { get; private set; }
    public int? TransponderAddress { get; private set; }
    public string? DetectionSystem { get; private set; }
    /// <summary>
    /// SetTransponder checks against this list and quotes it in its error, so adding a name here
    /// changes both the check and the message.
    /// </summary>
    private static readonly string[] ValidDetectionSystems =
    [
        "RailCom", "Transponding", "Muet", "HELMO"
    ];

    public void SetTransponder(int? transponderAddress, string? detectionSystem)
    {
        // Null passes and clears the system; otherwise the match is exact and case-sensitive, so
        // "railcom" or " RailCom" throws.
        if (detectionSystem is not null && !ValidDetectionSystems.Contains(detectionSystem))
            throw new ArgumentException(
                $"DetectionSystem must be one of: {string.Join(", ", ValidDetectionSystems)}.",
                nameof(detectionSystem));

        // The address is stored unchecked and separately from the system, so an address can stay
        // set alongside a null system.
        TransponderAddress = transponderAddress;
        DetectionSystem = detectionSystem;
        UpdatedAt = DateTime.UtcNow;
    }

    private RollingStockDecoder() { }

    public static RollingStockDecoder Create(
        Guid organizationId, Guid rollingStockId, Guid decoderProfileId, int dccAddress)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));
        if (rollingStockId == Guid.Empty)
            throw new ArgumentException("Rolling stock ID is required", nameof(rollingStockId));
        if (decoderProfileId == Guid.Empty)
            throw new ArgumentException("Decoder profile ID is required", nameof(decoderProfileId));

        return new RollingStockDecoder
        {
            OrganizationId = organizationId,
            RollingStockId = rollingStockId,
            DecoderProfileId = decoderProfileId,
            DccAddress = dccAddress,
            CreatedAt = DateTime.UtcNow
        };
    }
}
