using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand.Engineering;

/// <summary>
/// The rail-defect limit of one band under one <see cref="RailDefectEra"/>.
/// </summary>
public class RailDefectThreshold : BaseEntity
{
    public Guid EraId { get; private set; }
    public EngineeringBandKind BandKind { get; private set; }

    /// <summary>Rail flaws per mile at or above which a site is over the limit.</summary>
    public decimal SptPerMile { get; private set; }

    private RailDefectThreshold() { }

    public static RailDefectThreshold Create(Guid eraId, EngineeringBandKind bandKind, decimal sptPerMile)
    {
        if (sptPerMile < 0) throw new ArgumentException("SptPerMile must be >= 0", nameof(sptPerMile));
        return new RailDefectThreshold { EraId = eraId, BandKind = bandKind, SptPerMile = sptPerMile, CreatedAt = DateTime.UtcNow };
    }
}
