/*
 * Turns a raw product record into a new record with manufacturer, product name, catalog number,
 * barcode, scale and road name in one canonical form, while identity, pricing, media and metadata
 * fields are carried over as they are. Normalize is the public entry point and calls one private
 * normalizer per field; each returns null for null or blank input. Manufacturer and road name
 * first try a case-insensitive lookup in alias tables, and fall back to title casing when no alias
 * matches. The two tables are built once in the constructor and are only read afterwards.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorraTia.Application.DataPipeline.Services;

/// <summary>
/// Normalizes product data from different sources into consistent format.
/// Handles manufacturer name variations, road name abbreviations, scale formats, etc.
/// </summary>
public class DataNormalizationService
{
    private readonly ILogger<DataNormalizationService> _logger;
    /// <summary>
    /// Keys are lowercase alias spellings and values are canonical names; the comparer ignores
    /// case, so a lookup matches whatever the input casing.
    /// </summary>
    private readonly Dictionary<string, string> _manufacturerAliases;
    /// <summary>
    /// Maps reporting marks, written without periods, to full railroad names; lookups also ignore
    /// case.
    /// </summary>
    private readonly Dictionary<string, string> _roadNameAbbreviations;

    public DataNormalizationService(ILogger<DataNormalizationService> logger)
    {
        _logger = logger;
        // Both tables use collection initializers, which call Add, so a key added twice to either
        // table (equal ignoring case) throws ArgumentException here and the service cannot be
        // constructed.
        _manufacturerAliases = InitializeManufacturerAliases();
        _roadNameAbbreviations = InitializeRoadNameAbbreviations();
    }

    /// <summary>
    /// Builds a fresh record and does not change raw. Fields without a normalizer are assigned as
    /// they are, and RoadNumber and Era are only trimmed. An exception from any normalizer is
    /// logged with the source system and rethrown, so callers still see the original failure.
    /// </summary>
    public ProductDataRecord Normalize(ProductDataRecord raw)
    {
        try
        {
            return new ProductDataRecord
            {
                // Identity
                ExternalId = raw.ExternalId,
                SourceSystem = raw.SourceSystem,
                SourceType = raw.SourceType,

                // Normalized fields
                ManufacturerName = NormalizeManufacturer(raw.ManufacturerName),
                ProductName = NormalizeProductName(raw.ProductName),
                CatalogNumber = NormalizeCatalogNumber(raw.CatalogNumber),
                UpcBarcode = NormalizeUpc(raw.UpcBarcode),
                Msrp = raw.Msrp,
                Scale = NormalizeScale(raw.Scale),
                RoadName = NormalizeRoadName(raw.RoadName),
                RoadNumber = raw.RoadNumber?.Trim(),
                Era = raw.Era?.Trim(),
                
                // Pricing
                CurrentPrice = raw.CurrentPrice,
                Currency = raw.Currency,
                PriceAsOf = raw.PriceAsOf,
                IsAvailable = raw.IsAvailable,

                // Media & Links
                ImageUrl = raw.ImageUrl,
                SourceUrl = raw.SourceUrl,

                // Metadata
                ExtendedAttributes = raw.ExtendedAttributes,
                ConfidenceScore = raw.ConfidenceScore,
                CompletenessScore = raw.CompletenessScore,
                FetchedAt = raw.FetchedAt,
                AllSources = raw.AllSources,
                Fingerprint = raw.Fingerprint
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to normalize product data record from {SourceSystem}", 
                raw.SourceSystem);
            throw;
        }
    }

    /// <summary>
    /// An alias match wins and its table value is returned as is. Otherwise the trimmed text is
    /// title-cased and then passes through fixed replacements, which ignore case and match anywhere
    /// in the name.
    /// </summary>
    private string? NormalizeManufacturer(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        // Trim and normalize whitespace
        var normalized = input.Trim();

        // Check if it's a known alias
        var lowercased = normalized.ToLowerInvariant();
        if (_manufacturerAliases.TryGetValue(lowercased, out var canonical))
        {
            return canonical;
        }

        // Title case the manufacturer name
        normalized = ToTitleCase(normalized);

        // Remove common suffixes/variations
        normalized = normalized
            .Replace("Athern", "Athearn", StringComparison.OrdinalIgnoreCase)
            .Replace("Micro-Trains", "Micro-Trains Line Co.", StringComparison.OrdinalIgnoreCase)
            .Replace("Micro Trains", "Micro-Trains Line Co.", StringComparison.OrdinalIgnoreCase)
            .Replace("MTL", "Micro-Trains Line Co.", StringComparison.OrdinalIgnoreCase);

        return normalized;
    }

    /// <summary>
    /// Collapses any run of whitespace, including tabs and newlines, to one space before title
    /// casing. Example: 'emd  sd40-2 locomotive' becomes 'Emd Sd40-2 Locomotive', and the
    /// abbreviation fixes in ToTitleCase turn that into 'EMD SD40-2 Locomotive'.
    /// </summary>
    private string? NormalizeProductName(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        var normalized = input.Trim();

        // Remove multiple spaces
        normalized = Regex.Replace(normalized, @"\s+", " ");

        // Title case
        normalized = ToTitleCase(normalized);

        return normalized;
    }

    /// <summary>
    /// Produces a compact uppercase value by dropping spaces and hyphens, e.g. ' ab-123 4 ' gives
    /// 'AB1234'; other punctuation such as periods or slashes is kept.
    /// </summary>
    private string? NormalizeCatalogNumber(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        // Remove spaces and convert to uppercase
        return input.Trim().ToUpperInvariant().Replace(" ", "").Replace("-", "");
    }

    /// <summary>
    /// Keeps only digits and accepts 12 (UPC-A) or 13 (EAN-13) of them, e.g. '0 12345-67890 5'
    /// gives '012345678905'. Any other length, including input with no digits at all, logs a
    /// warning and returns the trimmed original text, so separators and letters can come back.
    /// </summary>
    private string? NormalizeUpc(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        // Remove non-numeric characters
        var digitsOnly = Regex.Replace(input, @"[^\d]", "");

        // UPC-A is 12 digits, EAN-13 is 13 digits
        if (digitsOnly.Length != 12 && digitsOnly.Length != 13)
        {
            _logger.LogWarning("Invalid UPC length: {UPC} (expected 12 or 13 digits)", input);
            return input.Trim(); // Return original if invalid
        }

        return digitsOnly;
    }

    /// <summary>
    /// The ' SCALE' and '-SCALE' suffixes are removed before the remaining spaces. With spaces gone
    /// first, 'HO SCALE' would read 'HOSCALE' and the suffix would no longer match. Example:
    /// 'n-scale' becomes 'N-SCALE', then 'N'.
    /// </summary>
    private string? NormalizeScale(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        var normalized = input.Trim().ToUpperInvariant();

        // Remove "scale" suffix
        normalized = normalized.Replace(" SCALE", "").Replace("-SCALE", "");
        normalized = normalized.Replace(" ", "");

        // Normalize common scale variations
        normalized = normalized switch
        {
            "Z" => "Z",
            "N" => "N",
            "TT" => "TT",
            "HO" => "HO",
            "OO" => "OO",
            "S" => "S",
            "O" => "O",
            "G" => "G",
            "1" => "1",
            "STANDARD" => "Standard Gauge",
            _ => normalized
        };

        return normalized;
    }

    /// <summary>
    /// The lookup key is the uppercased text with periods removed, so 'u.p.' and 'UP' reach the
    /// same entry. Spaces stay in the key, so 'B &amp; O' does not match the 'B&amp;O' entry and is
    /// title-cased instead.
    /// </summary>
    private string? NormalizeRoadName(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        var normalized = input.Trim();

        // Check if it's a known abbreviation
        var uppercased = normalized.ToUpperInvariant().Replace(".", "");
        if (_roadNameAbbreviations.TryGetValue(uppercased, out var fullName))
        {
            return fullName;
        }

        // Title case the road name
        normalized = ToTitleCase(normalized);

        return normalized;
    }

    /// <summary>
    /// Lowercases before TextInfo.ToTitleCase because ToTitleCase leaves words that are entirely
    /// uppercase as they are. It uses the current culture, so cultures with special casing rules
    /// can give different results.
    /// </summary>
    private string ToTitleCase(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return input;

        // Convert to title case
        var titleCase = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(input.ToLower());

        // Fix common abbreviations that shouldn't be title-cased
        titleCase = titleCase
            .Replace("Dcc", "DCC")
            .Replace("Emd", "EMD")
            .Replace("Gp", "GP")
            .Replace("Sd", "SD")
            .Replace("F7", "F7")
            .Replace("Gp38", "GP38")
            .Replace("Sd40", "SD40");
        // Uses a regex so words like 'General' stay as they are. 'Ge' is upcased only at a word
        // start when no lowercase letter follows, so 'Ge Ac4400' becomes 'GE Ac4400'.
        titleCase = Regex.Replace(titleCase, @"\bGe(?![a-z])", "GE");

        return titleCase;
    }

    private Dictionary<string, string> InitializeManufacturerAliases()
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Athearn
            { "athearn", "Athearn" },
            { "athearn genesis", "Athearn Genesis" },
            { "athern", "Athearn" }, // Common misspelling

            // Bachmann
            { "bachmann", "Bachmann" },
            { "bachman", "Bachmann" }, // Common misspelling

            // Walthers
            { "walthers", "Walthers" },
            { "walthers mainline", "Walthers Mainline" },
            { "walthers proto", "Walthers Proto" },

            // Micro-Trains
            { "micro-trains", "Micro-Trains Line Co." },
            { "micro trains", "Micro-Trains Line Co." },
            { "microtrains", "Micro-Trains Line Co." },
            { "mtl", "Micro-Trains Line Co." },

            // Intermountain
            { "intermountain", "Intermountain Railway" },
            { "IMR", "Intermountain Railway" },

            // Rapido
            { "rapido", "Rapido Trains" },
            { "rapido trains", "Rapido Trains" },

            // ScaleTrains
            { "scaletrains", "ScaleTrains" },
            { "scale trains", "ScaleTrains" },

            // Kato
            { "kato", "Kato USA" },
            { "kato usa", "Kato USA" },

            // Atlas
            { "atlas", "Atlas Model Railroad" },
            { "atlas model railroad", "Atlas Model Railroad" }
        };
    }

    /// <summary>
    /// Keys are written without periods because NormalizeRoadName strips them from the lookup key;
    /// the case-insensitive comparer lets that uppercased key match mixed-case entries such as
    /// 'CMStP&amp;P'.
    /// </summary>
    private Dictionary<string, string> InitializeRoadNameAbbreviations()
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Class I Railroads
            { "UP", "Union Pacific" },
            { "BNSF", "BNSF Railway" },
            { "CSX", "CSX Transportation" },
            { "NS", "Norfolk Southern" },
            { "CP", "Canadian Pacific" },
            { "CN", "Canadian National" },
            { "KCS", "Kansas City Southern" },
            { "SP", "Southern Pacific" },
            { "ATSF", "Atchison, Topeka and Santa Fe" },
            { "AT&SF", "Atchison, Topeka and Santa Fe" },
            { "BN", "Burlington Northern" },
            { "GN", "Great Northern" },
            { "NP", "Northern Pacific" },
            { "MILW", "Milwaukee Road" },
            { "CMStP&P", "Milwaukee Road" },
            { "PRR", "Pennsylvania Railroad" },
            { "NYC", "New York Central" },
            { "B&O", "Baltimore and Ohio" },
            { "C&O", "Chesapeake and Ohio" },
            { "WP", "Western Pacific" },
            { "D&RGW", "Denver and Rio Grande Western" },
            { "DRGW", "Denver and Rio Grande Western" },
            { "SOU", "Southern Railway" },
            { "L&N", "Louisville and Nashville" },
            { "SCL", "Seaboard Coast Line" },
            { "SAL", "Seaboard Air Line" },
            { "ACL", "Atlantic Coast Line" },
            { "IC", "Illinois Central" },
            { "ICG", "Illinois Central Gulf" },
            { "MP", "Missouri Pacific" },
            { "MKT", "Missouri-Kansas-Texas" },
            { "KATY", "Missouri-Kansas-Texas" },
            { "RI", "Rock Island" },
            { "CRI&P", "Rock Island" },
            { "CB&Q", "Chicago, Burlington and Quincy" },
            { "CBQ", "Chicago, Burlington and Quincy" },
            { "Q", "Chicago, Burlington and Quincy" },

            // Short Lines
            { "BPRR", "Black River and Western" },
            { "SMS", "Somerset and Middlesex" },
            { "RDG", "Reading Company" },
            { "LV", "Lehigh Valley" },
            { "EL", "Erie Lackawanna" },
            { "DL&W", "Delaware, Lackawanna and Western" },
            { "NH", "New York, New Haven and Hartford" },
            { "NYNH&H", "New York, New Haven and Hartford" },
            { "AMTK", "Amtrak" },
            { "AMTRAK", "Amtrak" }
        };
    }
}
