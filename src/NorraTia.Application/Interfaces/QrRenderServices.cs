namespace NorraTia.Application.Interfaces;

/// <summary>
/// Options for raster QR rendering (PNG, SVG).
/// </summary>
public sealed class QrRasterOptions
{
    /// <summary>
    /// Each QR module (black/white square) is rendered as an
    /// NxN block of pixels. Default 10 gives a 290 px code for
    /// a typical 29-module Rosetta unit URL — comfortable for
    /// most phone cameras at 6+ inch handheld distance.
    ///
    /// For smaller label formats (0.5 inch hang tags), dial down
    /// to 4–6 to keep the printed code under 1.5 inches.
    /// </summary>
    public int PixelsPerModule { get; init; } = 10;

    /// <summary>
    /// Per ISO/IEC 18004, every QR is supposed to have a 4-module
    /// "quiet zone" around it so decoders can locate it on a noisy
    /// background. We include it by default; callers who place
    /// their own padding can opt out to save a few centimeters.
    /// </summary>
    public bool IncludeQuietZone { get; init; } = true;

    /// <summary>
    /// Error correction level. M is the sweet spot for printed
    /// labels (recovers ~15% of data). H bumps
    /// recovery to 30% for labels that will be scuffed by friction
    /// (e.g., brake testing tags); L gives a smaller code when the
    /// label is surrounded by enough whitespace.
    ///
    /// Constraint per invariant 14: never below M — this is enforced
    /// in the renderer, not in this DTO, because callers may set
    /// values out of band.
    /// </summary>
    public QrErrorCorrectionLevel ErrorCorrection { get; init; } =
        QrErrorCorrectionLevel.M;
}

/// <summary>
/// Options for the bulk-label PDF.
/// </summary>
public sealed class QrBulkPdfOptions
{
    /// <summary>
    /// Labels per row. Default 3 fits US-Letter at ~2.5in wide
    /// labels with ~0.25in gaps. For ledger-size or A4 paper, ramp
    /// up to 4; for 1in hang tags, drop to 2.
    /// </summary>
    public int Columns { get; init; } = 3;

    /// <summary>
    /// Maximum labels per page. The renderer paginates automatically.
    /// </summary>
    public int RowsPerPage { get; init; } = 8;

    /// <summary>
    /// Forwarded into <see cref="QrRasterOptions.PixelsPerModule"/>.
    /// </summary>
    public int PixelsPerModule { get; init; } = 10;

    /// <summary>
    /// Include the human-readable code value (e.g.
    /// "PRR-4483-1923" or "ATSF-3859"). Some organizations
    /// prefer to redact this from the printed asset to avoid
    /// thieves harvesting plate numbers; default on because most
    /// customers want the human layer for
    /// volunteer-driven shop visits.
    /// </summary>
    public bool ShowCodeValue { get; init; } = true;

    /// <summary>
    /// Include the small "Rosetta by NorraTia" footer line
    /// under each label. Customers paying for white-label tiers
    /// strip this; default on for the platform-attributed path.
    /// </summary>
    public bool ShowFooter { get; init; } = true;
}
