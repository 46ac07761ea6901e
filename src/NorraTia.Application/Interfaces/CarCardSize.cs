namespace NorraTia.Application.Interfaces;

/// <summary>
/// Car card size for print layout.
/// Different sizes accommodate different physical card dimensions.
/// </summary>
public enum CarCardSize
{
    /// <summary>OldLineGraphics — ~3.56in × ~2.13in standard toploading card.</summary>
    OldLineGraphics,
    /// <summary>OpSIG — ~2.75in × ~1.70in.</summary>
    OpSIG,
    /// <summary>MicroMark — ~1.90in × ~1.70in compact card.</summary>
    MicroMark,
    /// <summary>Legacy ~7.0in × ~4.0in large card.</summary>
    Legacy,
    /// <summary>4.0in × 2.125in, five to a page.</summary>
    Large,
    /// <summary>3.0in × 5.0in, three to a page.</summary>
    Medium,
    /// <summary>3.0in × 2.0in, eight to a page.</summary>
    Small,
    /// <summary>3.5in × 2.5in, four to a page.</summary>
    Standard,
}
