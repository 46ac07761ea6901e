namespace NorraTia.Domain.RailCommand.ConfigJson;

/// <summary>Virtual contact: window defined by sensor references and distances.</summary>
public class VirtualContactConfig
{
    public string MemoryMode { get; set; } = "Automatic";
    public int MemoryPeriodMs { get; set; }
    /// <summary>
    /// Stored as an int rather than an enum: 0 means High and 1 means Low.
    /// </summary>
    public int NormalState { get; set; }        // 0=High, 1=Low
    public bool ScheduledStopOnly { get; set; }

    /// <summary>
    /// Each reference places one edge of the contact window at a distance from a reference
    /// indicator.
    /// </summary>
    public List<VirtualContactReference> References { get; set; } = [];

    public bool JoinLineUp { get; set; }
}

public class VirtualContactReference
{
    public int Direction { get; set; }
    public Guid ReferenceIndicatorId { get; set; }
    /// <summary>
    /// Distance in millimetres from the reference indicator; DistanceFormula, when set, gives the
    /// same distance as a formula.
    /// </summary>
    public int DistanceMm { get; set; }
    /// <summary>Head | Tail (dropdown in spec)</summary>
    public string Alignment { get; set; } = "Head";
    /// <summary>Free distance formula (CALC-ready string)</summary>
    public string? DistanceFormula { get; set; }
}
