/*
 * Describes an equipment prototype with a ModelInventory collection of RollingStock. It carries
 * identification fields for several numbering schemes, and IdentificationSystem, fixed at
 * creation, selects which group applies. All setters are private, so the record is built by Create
 * and then filled by Set* methods, each updating one group of fields and refreshing UpdatedAt. The
 * AAR and UIC setters refuse to run for any other scheme, and GetDisplayName reads back whichever
 * group matches the scheme. Gross weight in pounds and length in meters are derived when not
 * supplied.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Equipment prototype data - the specifications/variants of rolling stock equipment
/// This is the template from which RollingStock items are created
/// </summary>
public class PrototypeEquipment : BaseEntity
{
    public Guid? TenantId { get; private set; }

    /// <summary>
    /// Set only by SetMuseumInformation, and only when an id is passed, so a later call without one
    /// keeps the existing link.
    /// </summary>
    public Guid? MuseumOrganizationId { get; private set; }

    // Core identification
    public IdentificationSystem IdentificationSystem { get; private set; }

    // AAR Identification
    public string? ReportingMark { get; private set; } // e.g., "BNSF", "UP", "CSX"
    public string? RoadNumber { get; private set; }
    /// <summary>
    /// Null until SetAarIdentification runs; that method always stores true or false, with false as
    /// the default.
    /// </summary>
    public bool? IsPrivateOwner { get; private set; }

    // UIC Identification
    public string? EuropeanVehicleNumber { get; private set; } // 12-digit EVN
    public string? VehicleKeeperMarking { get; private set; } // e.g., "DB", "SNCF"
    public string? CountryCode { get; private set; }
    public string? InteroperabilityCode { get; private set; }

    // Chinese

    public string? ChineseTypePrefix { get; private set; }
    public string? ChineseSerialNumber { get; private set; }
    public string? ChineseTypeName { get; private set; }

    // Japanese

    public string? JapaneseClassCode { get; private set; }
    public string? JapaneseSeriesNumber { get; private set; }
    public string? JapaneseUnitNumber { get; private set; }

    // Indian

    public string? IndianZonalCode { get; private set; }
    public string? IndianHindiAbbreviation { get; private set; }
    public string? IndianSerialNumber { get; private set; }

    // OSJD

    public string? OsjdCode { get; private set; }

    // Australian

    public string? AustralianOperatorCode { get; private set; }
    public string? AustralianClassNumber { get; private set; }

    // URVIS

    public string? UrvisIdentifier { get; private set; }

    // Custom/Other

    public string? CustomIdentifier { get; private set; }
    public string? AlternateIdentifiers { get; private set; } // JSON for multiple identifier formats

    // Equipment Details
    public string? EquipmentType { get; private set; } // e.g., "Box Car", "Steam Locomotive", "Passenger Coach"
    public string? SubType { get; private set; }
    public string? Builder { get; private set; }
    public string? BuilderWorksNumber { get; private set; }
    public string? MuseumAccessionNumber { get; private set; }
    public string? Model { get; private set; }

    // Production Information
    public int? YearBuilt { get; private set; }
    public int? Horsepower { get; private set; }
    public string? Specifications { get; private set; } // JSON object for type-specific specs

    // Weight Information (AAR)
    public int? LightWeightPounds { get; private set; }
    public int? LoadLimitPounds { get; private set; }
    /// <summary>
    /// When not given, SetAarWeightSpecifications may derive this from the light weight and the
    /// load limit.
    /// </summary>
    public int? GrossWeightPounds { get; private set; }

    // Weight Information (UIC)
    public int? TareWeightKg { get; private set; }
    public int? MaxLoadKg { get; private set; }
    public int? MaxGrossWeightKg { get; private set; }
    public int? MaxBrakedWeightKg { get; private set; }

    // Build Location (Indian)
    public string? BuildShopCode { get; private set; }
    public string? BuildShopName { get; private set; }
    public int? BuildMonth { get; private set; }
    public string? BuildLocation { get; private set; }

    // Dimensions
    public int? LengthFeet { get; private set; }
    public int? LengthInches { get; private set; }
    /// <summary>
    /// When not given, SetDimensions may derive this from the feet and inches fields.
    /// </summary>
    public decimal? LengthMeters { get; private set; }
    public int? HeightFeet { get; private set; }
    public int? HeightInches { get; private set; }
    public int? WidthFeet { get; private set; }
    public int? WidthInches { get; private set; }

    // AAR Codes
    public string? AARMechanicalDesignation { get; private set; }
    public string? AARCarType { get; private set; }

    // Restrictions
    public string? HandlingRestrictions { get; private set; }
    public string? LoadRestrictions { get; private set; }
    public string? RouteRestrictions { get; private set; }
    public int? MaxSpeedMPH { get; private set; }

    // OCR Extraction
    public string? OcrExtractedFields { get; private set; }
    public decimal? OcrConfidence { get; private set; }
    public string? OcrSource { get; private set; }
    public DateTime? OcrExtractedAt { get; private set; }

    // Museum Metadata
    public string? MuseumSource { get; private set; }
    public string? MuseumLocation { get; private set; }
    public string? MuseumCountry { get; private set; }
    public string? CurrentStatus { get; private set; }
    public string? RosterUrl { get; private set; }
    public string? PhotoAlbumUrl { get; private set; }
    public string? History { get; private set; }

    // RRPA Reference URLs
    public string? RrpaSearchUrl { get; private set; }

    public string? RrpaRosterUrl { get; private set; }

    public string? RrpaLocationUrl { get; private set; }

    // Scraping Metadata
    public DateTime? ScrapedAt { get; private set; }
    public string? DataQuality { get; private set; }
    public string? Notes { get; private set; }

    // Navigation properties
    public virtual ICollection<RollingStock> ModelInventory { get; private set; } = new List<RollingStock>();

    /// <summary>
    /// Private, so outside code obtains instances through Create.
    /// </summary>
    private PrototypeEquipment() { }

    /// <summary>
    /// Only the scheme, optional equipment type and tenant are set, and ScrapedAt is stamped with
    /// the current UTC time. Identification fields stay null until the matching setter runs.
    /// </summary>
    public static PrototypeEquipment Create(
        IdentificationSystem identificationSystem,
        string? equipmentType = null,
        Guid? tenantId = null)
    {
        return new PrototypeEquipment
        {
            IdentificationSystem = identificationSystem,
            EquipmentType = equipmentType,
            TenantId = tenantId,
            ScrapedAt = DateTime.UtcNow
        };
    }

    public void SetAarIdentification(string? reportingMark, string? roadNumber, bool isPrivateOwner = false)
    {
        // Keeps AAR fields off records that use another scheme: calling this on a UIC record
        // throws InvalidOperationException before any field changes.
        if (IdentificationSystem != IdentificationSystem.AAR)
            throw new InvalidOperationException("Cannot set AAR identification on non-AAR equipment");

        // Marks are trimmed and upper-cased with the invariant culture, so " bnsf " is stored as
        // "BNSF"; road numbers are only trimmed.
        ReportingMark = reportingMark?.Trim().ToUpperInvariant();
        RoadNumber = roadNumber?.Trim();
        IsPrivateOwner = isPrivateOwner;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetUicIdentification(
        string? europeanVehicleNumber,
        string? vehicleKeeperMarking = null,
        string? countryCode = null,
        string? interoperabilityCode = null)
    {
        // Same guard as the AAR setter, applied to the UIC scheme.
        if (IdentificationSystem != IdentificationSystem.UIC)
            throw new InvalidOperationException("Cannot set UIC identification on non-UIC equipment");

        EuropeanVehicleNumber = europeanVehicleNumber?.Trim();
        // Only the keeper marking is upper-cased; the vehicle number, country code and
        // interoperability code are just trimmed.
        VehicleKeeperMarking = vehicleKeeperMarking?.Trim().ToUpperInvariant();
        CountryCode = countryCode?.Trim();
        InteroperabilityCode = interoperabilityCode?.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Overwrites all five fields, so passing null (the default) clears a value. specificationsJson
    /// is stored without trimming or JSON validation.
    /// </summary>
    public void SetEquipmentDetails(
        string? builder = null,
        string? model = null,
        int? yearBuilt = null,
        int? horsepower = null,
        string? specificationsJson = null)
    {
        Builder = builder?.Trim();
        Model = model?.Trim();
        YearBuilt = yearBuilt;
        Horsepower = horsepower;
        Specifications = specificationsJson;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Unlike SetEquipmentDetails, a null or blank argument leaves the existing value in place, so
    /// this can add a works number without erasing the builder.
    /// </summary>
    public void SetBuilderIdentity(string? builder, string? worksNumber)
    {
        if (!string.IsNullOrWhiteSpace(builder))
            Builder = builder.Trim();
        if (!string.IsNullOrWhiteSpace(worksNumber))
            BuilderWorksNumber = worksNumber.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// A mixed update: the seven text fields are overwritten, with null clearing them, while the
    /// organization id and the accession number change only when supplied.
    /// </summary>
    public void SetMuseumInformation(
        string? museumSource,
        string? museumLocation = null,
        string? museumCountry = null,
        string? currentStatus = null,
        string? rosterUrl = null,
        string? photoAlbumUrl = null,
        string? history = null,
        Guid? museumOrganizationId = null,
        string? museumAccessionNumber = null)
    {
        MuseumSource = museumSource?.Trim();
        MuseumLocation = museumLocation?.Trim();
        MuseumCountry = museumCountry?.Trim();
        CurrentStatus = currentStatus?.Trim();
        RosterUrl = rosterUrl?.Trim();
        PhotoAlbumUrl = photoAlbumUrl?.Trim();
        History = history?.Trim();
        if (museumOrganizationId.HasValue)
            MuseumOrganizationId = museumOrganizationId;
        if (!string.IsNullOrWhiteSpace(museumAccessionNumber))
            MuseumAccessionNumber = museumAccessionNumber.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Overwrites all three URLs, so omitted arguments clear them.
    /// </summary>
    public void SetRrpaUrls(string? searchUrl = null, string? rosterUrl = null, string? locationUrl = null)
    {
        RrpaSearchUrl = searchUrl?.Trim();
        RrpaRosterUrl = rosterUrl?.Trim();
        RrpaLocationUrl = locationUrl?.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetAarWeightSpecifications(int? lightWeightPounds = null, int? loadLimitPounds = null, int? grossWeightPounds = null)
    {
        LightWeightPounds = lightWeightPounds;
        LoadLimitPounds = loadLimitPounds;
        // An explicit gross weight wins. Otherwise it is the light weight plus the load limit when
        // both are known, e.g. 60000 + 203000 = 263000, and null if either one is missing.
        GrossWeightPounds = grossWeightPounds ?? (lightWeightPounds.HasValue && loadLimitPounds.HasValue
            ? lightWeightPounds.Value + loadLimitPounds.Value
            : null);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// No derivation here: each of the four values is stored as passed, nulls included.
    /// </summary>
    public void SetUicWeightSpecifications(int? tareWeightKg = null, int? maxLoadKg = null, int? maxGrossWeightKg = null, int? maxBrakedWeightKg = null)
    {
        TareWeightKg = tareWeightKg;
        MaxLoadKg = maxLoadKg;
        MaxGrossWeightKg = maxGrossWeightKg;
        MaxBrakedWeightKg = maxBrakedWeightKg;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetDimensions(
        int? lengthFeet = null,
        int? lengthInches = null,
        decimal? lengthMeters = null,
        int? heightFeet = null,
        int? heightInches = null,
        int? widthFeet = null,
        int? widthInches = null)
    {
        LengthFeet = lengthFeet;
        LengthInches = lengthInches;
        // An explicit meter value wins. Otherwise total inches are converted at 0.0254 m per inch,
        // with missing inches counted as 0: for 50 ft 6 in, (50 × 12 + 6) × 0.0254 = 15.3924.
        // Without feet the result is null even if inches are set. Height and width are kept only
        // in feet and inches.
        LengthMeters = lengthMeters ?? (lengthFeet.HasValue
            ? (lengthFeet.Value * 12 + (lengthInches ?? 0)) * 0.0254m
            : null);
        HeightFeet = heightFeet;
        HeightInches = heightInches;
        WidthFeet = widthFeet;
        WidthInches = widthInches;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Builds a label from the identifier fields of the current scheme. Space-joined schemes rely
    /// on Trim to drop the separator when a part is null, so an AAR mark "UP" with no road number
    /// yields "UP".
    /// </summary>
    public string GetDisplayName()
    {
        // Japanese labels join the class code and series directly, then add a hyphen and the unit
        // number; Trim('-') strips the hyphen when the unit number is missing. Single-field
        // schemes fall back to fixed text when their field is null, and any other scheme value
        // uses EquipmentType.
        return IdentificationSystem switch
        {
            IdentificationSystem.AAR => $"{ReportingMark} {RoadNumber}".Trim(),
            IdentificationSystem.UIC => $"{VehicleKeeperMarking} {EuropeanVehicleNumber}".Trim(),
            IdentificationSystem.Chinese => $"{ChineseTypePrefix} {ChineseSerialNumber}".Trim(),
            IdentificationSystem.Japanese => $"{JapaneseClassCode}{JapaneseSeriesNumber}-{JapaneseUnitNumber}".Trim('-'),
            IdentificationSystem.Indian => $"{IndianZonalCode} {IndianSerialNumber}".Trim(),
            IdentificationSystem.OSJD => OsjdCode ?? "OSJD Equipment",
            IdentificationSystem.Australian => $"{AustralianOperatorCode} {AustralianClassNumber}".Trim(),
            IdentificationSystem.URVIS => UrvisIdentifier ?? "URVIS Equipment",
            IdentificationSystem.Custom => CustomIdentifier ?? "Custom Equipment",
            _ => EquipmentType ?? "Unknown Equipment"
        };
    }
}
