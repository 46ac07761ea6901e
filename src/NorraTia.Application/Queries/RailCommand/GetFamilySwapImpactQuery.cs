using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

// ComputeFamilySwapImpactQuery itself stands once, with its handler, in ComputeFamilySwapImpactQuery.cs.

public class FamilySwapBindingImpactDto
{
    public Guid BindingId { get; set; }
    public HardwareBindingTarget TargetType { get; set; }
    public Guid TargetElementId { get; set; }
    public string CurrentAddress { get; set; } = string.Empty;

    /// <summary>
    /// The address this binding would take under the proposed driver, set next to CurrentAddress
    /// for comparison.
    /// </summary>
    public string ProposedAddress { get; set; } = string.Empty;

    public int ProtocolAddress { get; set; }
    public char BeanLetter { get; set; }
    public bool Survives { get; set; }
    /// <summary>
    /// Always the inverse of Survives, so each binding lands in exactly one of the two counts.
    /// </summary>
    public bool NeedsRebinding => !Survives;
}

public class FamilySwapImpactDto
{
    public Guid LayoutId { get; set; }
    public int SlotNumber { get; set; }

    public string? CurrentDriverType { get; set; }
    public char? CurrentDriverLetter { get; set; }
    public string ProposedDriverType { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, like CurrentDriverLetter, so a driver with no letter can be reported.
    /// </summary>
    public char? ProposedDriverLetter { get; set; }

    /// <summary>
    /// True when the two drivers are in different DecoderFamily (28AFMC ↔ TrixUnihub).
    /// </summary>
    public bool IsCrossFamilySwap { get; set; }

    public FamilySwapImpactBand ImpactBand { get; set; }
    public List<FamilySwapBindingImpactDto> ImpactedBindings { get; set; } = new();

    /// <summary>
    /// Both counts are recomputed on each read, so they stay in step with ImpactedBindings, and
    /// together they equal its size.
    /// </summary>
    public int SurvivingCount => ImpactedBindings.Count(b => b.Survives);
    public int NeedsRebindingCount => ImpactedBindings.Count(b => b.NeedsRebinding);

    /// <summary>
    /// Convenience flag: true when any hardware on the slot would lose its route binding.
    /// </summary>
    public bool RequiresSensorRebinding => NeedsRebindingCount > 0;

    public string Summary { get; set; } = string.Empty;
}
