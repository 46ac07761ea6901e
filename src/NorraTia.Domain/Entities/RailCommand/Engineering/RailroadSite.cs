using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand.Engineering;

/// <summary>
/// A stretch of the railroad tracked on the engineering dashboard: its length, the feet of
/// primary TQI track it holds and its rail flaw rate.
/// </summary>
public class RailroadSite : BaseEntity, ITenantEntity
{
    public string State { get; private set; } = string.Empty;
    public decimal LengthMiles { get; private set; }
    public decimal PrimaryTqiTrackBuildingFeet { get; private set; }

    /// <summary>Rail flaws per mile. Null until measured.</summary>
    public decimal? RailFlawRatePerMile { get; private set; }

    public bool IsActive { get; private set; }

    public Guid OrganizationId { get; set; }

    private RailroadSite() { }

    /// <summary>State is trimmed and must be non-blank. Every site starts active.</summary>
    public static RailroadSite Create(
        Guid organizationId,
        string state,
        decimal lengthMiles,
        decimal primaryTqiTrackBuildingFeet,
        decimal? railFlawRatePerMile = null)
    {
        if (string.IsNullOrWhiteSpace(state)) throw new ArgumentException("State is required", nameof(state));

        return new RailroadSite
        {
            OrganizationId = organizationId,
            State = state.Trim(),
            LengthMiles = lengthMiles,
            PrimaryTqiTrackBuildingFeet = primaryTqiTrackBuildingFeet,
            RailFlawRatePerMile = railFlawRatePerMile,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };
    }
}
