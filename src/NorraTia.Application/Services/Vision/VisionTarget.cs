namespace NorraTia.Application.Services.Vision;

/// <summary>
/// Shows where an extracted vision field ends up.
/// </summary>
public enum VisionTarget
{
    /// <summary>Direct scalar column on RollingStock.</summary>
    Column,

    /// <summary>Child aggregate in RollingStock.Metadata.</summary>
    Child,

    /// <summary>Separate EF aggregate.</summary>
    CrossEntity,

    /// <summary>Proposal that should fold into an existing field.</summary>
    FoldIn,

    /// <summary>Data is real but not modeled — carried in raw JSON only.</summary>
    RawJsonOnly,

    /// <summary>Bookkeeping for the extraction pipeline itself.</summary>
    Housekeeping,
}
