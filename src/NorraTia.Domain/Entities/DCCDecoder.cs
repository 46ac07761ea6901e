using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Catalog entry for a decoder product, independent of any organization or locomotive;
/// per-locomotive settings are kept in DecoderConfiguration.
/// </summary>
public class DCCDecoder : BaseEntity
{
    /// <summary>Manufacturer/brand name (e.g., "ESU", "NCE", "Digitrax", "DCC Concepts")</summary>
    public string Brand { get; set; } = string.Empty;

    /// <summary>Model or product name (e.g., "LokSound 5 Select", "D13SR", "DC53")</summary>
    public string Model { get; set; } = string.Empty;

    /// <summary>DCC protocol supported. "DCC" or "NMRA DCC"</summary>
    public string Protocol { get; set; } = string.Empty;

    /// <summary>Whether the decoder includes sound.</summary>
    public bool HasSound { get; set; }

    /// <summary>Average market price in USD. Null if unknown.</summary>
    public decimal? Price { get; set; }

    /// <summary>Additional notes or capabilities summary</summary>
    public string? Notes { get; set; }
}
