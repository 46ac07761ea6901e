/*
 * A mutable record of product data gathered from one source: identifying fields, pricing, imagery,
 * confidence and completeness scores, extra attributes and bookkeeping about the source. Most
 * fields are nullable, so a source can leave them unset.
 */
using System;
using System.Collections.Generic;
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Models;

public class ProductDataRecord
{
    public DataSourceType SourceType { get; set; }

    public string? ManufacturerName { get; set; }

    public string? ProductName { get; set; }

    public string? CatalogNumber { get; set; }

    public string? UpcBarcode { get; set; }

    public decimal? Msrp { get; set; }

    public string? Scale { get; set; }

    public string? RoadName { get; set; }

    public string? RoadNumber { get; set; }

    public string? Era { get; set; }

    public decimal? CurrentPrice { get; set; }

    public DateTime? PriceAsOf { get; set; }

    public string? ImageUrl { get; set; }

    public string? SourceUrl { get; set; }

    public Dictionary<string, object>? ExtendedAttributes { get; set; }

    public int ConfidenceScore { get; set; }

    public int CompletenessScore { get; set; }

    public List<string>? AllSources { get; set; }

    public string? Fingerprint { get; set; }

    public string ExternalId { get; set; } = string.Empty;

    public string SourceSystem { get; set; } = string.Empty;

    /// <summary>
    /// Currency defaults to USD and IsAvailable to true unless a caller sets them.
    /// </summary>
    public string Currency { get; set; } = "USD";

    public bool IsAvailable { get; set; } = true;

    /// <summary>
    /// Holds the UTC time of construction, not the time the data was fetched, unless a caller
    /// overwrites it.
    /// </summary>
    public DateTime FetchedAt { get; set; } = DateTime.UtcNow;
}
