using System;
using System.Collections.Generic;
using System.Linq;
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Aggregate root for one piece of rolling stock in a collection, scoped to a tenant through
    /// OrganizationId. State changes only through the methods below. Nearly every mutator stamps
    /// UpdatedAt with the current UTC time. The throttle, operation and odometer methods use the
    /// caller's timestamp instead.
    /// </summary>
    public class RollingStock : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        public virtual Organization Organization { get; private set; } = null!;
        public string? RoadNumber { get; private set; }
        public RollingStockType Type { get; private set; }
        public int? CategoryId { get; private set; }
        public int? SubTypeId { get; private set; }
        public string? TypeOverride { get; private set; }
        public string? SubTypeOverride { get; private set; }
        public RollingStockCategory? Category { get; private set; }
        public RollingStockSubType? SubType { get; private set; }

        /// <summary>
        /// Set when the operator explicitly asserts this equipment is privately owned by a non-railroad entity (an industry, a car
        /// repairer, a naming-rights sponsor, etc.).
        /// </summary>

        public bool IsPrivateOwner { get; private set; }
        public string? EuropeanVehicleNumber { get; private set; }
        public string? VehicleKeeperMarking { get; private set; }
        public string? CountryCode { get; private set; }
        public string? InteroperabilityCode { get; private set; }
        public string? ChineseTypePrefix { get; private set; }
        public string? ChineseSerialNumber { get; private set; }
        public string? ChineseTypeName { get; private set; }
        public string? JapaneseClassCode { get; private set; }
        public string? JapaneseSeriesNumber { get; private set; }
        public string? JapaneseUnitNumber { get; private set; }
        public string? IndianZonalCode { get; private set; }
        public string? IndianHindiAbbreviation { get; private set; }
        public string? IndianSerialNumber { get; private set; }
        public string? OsjdCode { get; private set; }
        public string? AustralianOperatorCode { get; private set; }
        public string? AustralianClassNumber { get; private set; }
        public string? UrvisIdentifier { get; private set; }
        public string? CustomIdentifier { get; private set; }
        public string? AlternateIdentifiers { get; private set; }
        public Guid? PrototypeId { get; private set; }
        public virtual PrototypeEquipment? Prototype { get; private set; }
        public bool HasPrototypeMatch { get; private set; }
        public decimal? PrototypeMatchConfidence { get; private set; }
        public DateTime? PrototypeMatchedAt { get; private set; }
        public string? PhotographedLocation { get; private set; }
        public DateTime? PhotographedDate { get; private set; }
        public string? Manufacturer { get; private set; }
        public string? ModelNumber { get; private set; }
        public string? ManufacturerSku { get; private set; }
        public int? YearManufactured { get; private set; }
        public decimal? Length { get; private set; }
        public decimal? Width { get; private set; }
        public decimal? Height { get; private set; }
        public decimal? Weight { get; private set; }
        public string? Color { get; private set; }

        /// <summary>
        /// Coarse family bucket the color falls into.
        /// </summary>

        public string? ColorFamily { get; private set; }
        public string? WheelArrangement { get; private set; }
        public string? MinimumRadius { get; private set; }
        public string? AarType { get; private set; }
        public string? LegacySubType { get; private set; }
        public string? Era { get; private set; }
        public string? Class { get; private set; }
        public RailroadEra? RetiredEra { get; private set; }
        public string? CouplerType { get; private set; }
        public string? TruckType { get; private set; }
        public string? TruckManufacturer { get; private set; }
        public string? WheelManufacturer { get; private set; }
        public decimal? WheelDiameter { get; private set; }
        public int? NumberOfAxles { get; private set; }
        public bool? IsPowered { get; private set; }
        public bool? HasDiaphragms { get; private set; }
        public string? CustomField1 { get; private set; }
        public string? CustomField2 { get; private set; }

        /// <summary>
        /// Construction material for vision-inferred body/frame details, e.g. "Brass", "Die-Cast Metal", "Plastic".
        /// </summary>

        public string? FrameMaterial { get; private set; }

        /// <summary>
        /// Observed weight balance or ballast layout, separate from the numeric Weight measurement.
        /// </summary>

        public string? WeightDistribution { get; private set; }

        /// <summary>
        /// Observed wheel tread profile, e.g. "RP25", "NMRA", "Fine Scale".
        /// </summary>

        public string? WheelProfile { get; private set; }

        /// <summary>
        /// Observed electrical pickup method, e.g. "Wheel Pickup", "Roller Pickup", "Dual Pickup".
        /// </summary>

        public string? ElectricalPickupType { get; private set; }

        /// <summary>
        /// Observed locomotive brake arrangement, e.g. "Air Brakes", "Signal Brakes", "Vacuum Brakes".
        /// </summary>

        public string? BrakeSystemType { get; private set; }

        /// <summary>
        /// Observed locomotive cab roof style, e.g. "Hi-Tech Cab", "Sloped Cab", "Flat Cab".
        /// </summary>

        public string? RoofType { get; private set; }

        /// <summary>
        /// Observed cab roof walkway arrangement, e.g. "None", "Front Only", "Both Ends".
        /// </summary>

        public string? RoofWalkwayType { get; private set; }

        /// <summary>
        /// Observed body grab iron / handrail arrangement, e.g. "Crown Sill Only", "End Railings", "Full Railings".
        /// </summary>

        public string? GrabIronType { get; private set; }

        /// <summary>
        /// Observed dynamic brake hardware, e.g. "None Visible", "Functional", "Cosmetic Dummy".
        /// </summary>

        public string? DynamicBrakeType { get; private set; }

        /// <summary>
        /// Observed forward headlight style/count, e.g. "Double Electric Headlight".
        /// </summary>

        public string? HeadlightType { get; private set; }

        /// <summary>
        /// Observed non-headlight locomotive lighting arrangement, e.g. "Long Range Strips", "Short-Shank Strips".
        /// </summary>

        public string? MarkerLightsType { get; private set; }

        /// <summary>
        /// Observed low auxiliary railroad lighting (Ditch Lights/Auxiliary), where present.
        /// </summary>

        public bool? DitchLights { get; private set; }

        /// <summary>
        /// Observed functional rotating beacon / strobe on the roof or cab.
        /// </summary>

        public bool? RotatingBeacon { get; private set; }

        /// <summary>
        /// Whether separate figurine/engineer/crew figures are incorporated or moulded into the model.
        /// </summary>

        public bool? CrewFiguresIncluded { get; private set; }

        /// <summary>
        /// Observed interior detail level, e.g. "Solid Cabinet", "Engineer Seat & Gauges", "None Visible".
        /// </summary>

        public string? InteriorDetailLevel { get; private set; }

        /// <summary>
        /// Observed interior cab lighting technology, e.g. "LED", "Incandescent Bulb", "None".
        /// </summary>

        public string? InteriorLightingType { get; private set; }

        /// <summary>
        /// Observed control stand sculpt, e.g. "Detailed Multi-Color", "Basic Molded", "None".
        /// </summary>

        public string? ControlStandType { get; private set; }

        /// <summary>
        /// Specific paint livery or year listed for this vision-inferred unit, e.g. "1979 Bicentennial Scheme".
        /// </summary>

        public string? PaintSchemeVariant { get; private set; }

        /// <summary>
        /// Observed aging/weathering tone, e.g. "Clean", "Light Weathering", "Heavily Weathered".
        /// </summary>

        public string? WeatheringPattern { get; private set; }

        /// <summary>
        /// Observed decal or special lettering elements, e.g. "TCA Silver Anniversary", "None".
        /// </summary>

        public string? DecalsApplied { get; private set; }

        /// <summary>
        /// Observed custom re-painting or brush finishing flaws, e.g. "Yes (Flawless)", "Yes (Rough Brush Finish)", "None".
        /// </summary>

        public string? CustomPaintwork { get; private set; }

        /// <summary>
        /// Manufacturer catalog or item number printed on the original box/model.
        /// </summary>

        public string? CatalogNumber { get; private set; }

        /// <summary>
        /// Barcode representation on the original manufacturer packaging.
        /// </summary>

        public string? UpcBarcode { get; private set; }

        /// <summary>
        /// Structural and cosmetic integrity of original retail packaging, e.g. "Mint in Box (MIB)", "Box Worn (BW)".
        /// </summary>

        public string? BoxCondition { get; private set; }

        /// <summary>
        /// Manufacturer's original MSRP when new, per observed box colophon or catalog text.
        /// </summary>

        public decimal? MsrpOriginal { get; private set; }

        /// <summary>
        /// Specific certificate ID or limited run serial number, e.g. "Edition 042/500".
        /// </summary>

        public string? LimitedEditionNumber { get; private set; }

        /// <summary>
        /// Type of container structure, e.g. "Window Box", "End Flap Open Top Box", "E-Z Slide Cardboard Box".
        /// </summary>

        public string? PackagingType { get; private set; }

        /// <summary>
        /// Original purchaser name inscribed on the box/documentation, where present.
        /// </summary>

        public string? OriginalOwner { get; private set; }

        /// <summary>
        /// Retail outlet channel purchased through, e.g. "Hobby Shop", "Amazon", "Mail Order".
        /// </summary>

        public string? PurchaseMethod { get; private set; }

        /// <summary>
        /// Verified storefront, business name, or retailer origin.
        /// </summary>

        public string? SellerName { get; private set; }

        /// <summary>
        /// Official order number printed on the shipping invoice, shipping label, or certificate of authenticity.
        /// </summary>

        public string? InvoiceNumber { get; private set; }

        /// <summary>
        /// Distinct changes applied at manufacturer, e.g. "Factory DCC Installation", "Factory Added Die-Cast Metal Weight".
        /// </summary>

        public string? FactoryUpgrades { get; private set; }

        /// <summary>
        /// Observable third-party alterations/modifications, e.g. "Glow In The Dark Marker Lights", "Modified Shell/Truck Mounts".
        /// </summary>

        public string? CustomModifications { get; private set; }

        /// <summary>
        /// Notable substituted parts, e.g. "Replaced Stock Couplers with Accurail Metal Knuckle Couplers".
        /// </summary>

        public string? ReplacementParts { get; private set; }

        /// <summary>
        /// Unloaded empty weight factor specification.
        /// </summary>

        public int? LightWeightLbs { get; private set; }

        /// <summary>
        /// Maximum structural weight limit factor.
        /// </summary>

        public int? LoadLimitLbs { get; private set; }

        /// <summary>
        /// Primary operating capacity specification.
        /// </summary>

        public int? CapacityLbs { get; private set; }

        /// <summary>
        /// Maximum calculated gross rail load.
        /// </summary>

        public int? GrossRailLoadLbs { get; private set; }

        /// <summary>
        /// Unloaded empty weight in metric kilograms.
        /// </summary>

        public decimal? TareWeightKg { get; private set; }

        /// <summary>
        /// Maximum cargo payload capacity in kilograms.
        /// </summary>

        public decimal? PayloadCapacityKg { get; private set; }

        /// <summary>
        /// Total combined mass limit in kilograms.
        /// </summary>

        public decimal? GrossWeightKg { get; private set; }

        /// <summary>
        /// Width across the eaves, in feet.
        /// </summary>

        public decimal? EavesWidthFt { get; private set; }

        /// <summary>
        /// Distance from the deck to the eaves/running board, in feet.
        /// </summary>

        public decimal? EavesHeightFt { get; private set; }

        /// <summary>
        /// The widest physical point on the car, in feet.
        /// </summary>

        public decimal? ExtremeWidthFt { get; private set; }

        /// <summary>
        /// Vertical distance from top of rail to the highest structural point, for clearance booklet or scene-design verification.
        /// </summary>

        public decimal? ExtremeHeightFt { get; private set; }

        /// <summary>
        /// External coupler-to-coupler length when the catalog publishes mm values (metric HO/N modelling).
        /// </summary>

        public int? LengthMm { get; private set; }

        /// <summary>
        /// Total exterior body width including overhanging mechanisms/ladders in millimeters.
        /// </summary>

        public int? WidthMm { get; private set; }

        /// <summary>
        /// Total exterior body height in millimeters.
        /// </summary>

        public int? HeightMm { get; private set; }

        /// <summary>
        /// Internal cargo well or body length in feet.
        /// </summary>

        public decimal? InsideLengthFt { get; private set; }

        /// <summary>
        /// Internal cargo body width in feet.
        /// </summary>

        public decimal? InsideWidthFt { get; private set; }

        /// <summary>
        /// Internal cargo body height in feet.
        /// </summary>

        public decimal? InsideHeightFt { get; private set; }

        /// <summary>
        /// Calculated interior capacity volume in cubic feet.
        /// </summary>

        public int? VolumeCubicFeet { get; private set; }

        /// <summary>
        /// Interior volume in cubic meters.
        /// </summary>

        public decimal? VolumeCubicMeters { get; private set; }

        /// <summary>
        /// AAR or European loading clearance standard compliance code, e.g. "AAR-N", "RIC-D1".
        /// </summary>

        public string? ClearancePlate { get; private set; }

        /// <summary>
        /// True if dimensions exceed standard dual clearance records and require special route permissions for interchange.
        /// </summary>

        public bool? ExceedsClearance { get; private set; }

        /// <summary>
        /// Track gauge specification, e.g. "ASTM-HO" for HO Standard Gauge, "Metric-OO".
        /// </summary>

        public string? GaugeType { get; private set; }

        /// <summary>
        /// Track width specification in millimeters.
        /// </summary>

        public int? GaugeWidthMm { get; private set; }

        /// <summary>
        /// Maximum structural axle load weight limit per axle, e.g. 28.5 tonnes.
        /// </summary>

        public decimal? MaxAxleLoadTonnes { get; private set; }

        /// <summary>
        /// Preferred unit system for UI rendering: "AAR_Imperial" (lbs, ft, in) or "ERRI_Metric" (kg, mm, m).
        /// </summary>

        public string? PreferredMeasurementSystem { get; private set; }

        /// <summary>
        /// Last shop stamping date captured from AAR Tare Weight Stencils or RIV (UIC) registration plates (format MM/yy on American
        /// cars, e.g. "07/18").
        /// </summary>

        public DateOnly? BuildDate { get; private set; }

        /// <summary>
        /// Four-digit year of original construction or manufacture.
        /// </summary>

        public int? YearBuilt { get; private set; }

        /// <summary>
        /// Raw unedited archival date string strictly as observed on the physical equipment or stencil, e.g. "5/70 XR", "12/94",
        /// "9/82 F-1".
        /// </summary>

        public string? BuildDateRaw { get; private set; }

        /// <summary>
        /// The original intended commercial or transport function, e.g. "Container Service", "Automobile Rack", "General Merchandise
        /// Freight".
        /// </summary>

        public string? Usage { get; private set; }

        /// <summary>
        /// Factual narrative historical summary of the physical car's origin and lineup era, e.g. "1963: Acquired as new by
        /// NSGX(LE)...".
        /// </summary>

        public string? RailroadHistory { get; private set; }

        /// <summary>
        /// Clean technical railroading summary describing mechanical trucks, brakes, and floor layouts, e.g. "Original as-built
        /// equipment trucks with cast-steel AAR and Barber...".
        /// </summary>

        public string? TechnicalDetails { get; private set; }

        /// <summary>
        /// Transparency indicator for whether the structural configurations match known factory documentation (e.g. "Confirmed",
        /// "Verified Photo Match", "Probable").
        /// </summary>

        public string? IdentificationCertainty { get; private set; }

        /// <summary>
        /// Flag indicating if this unit belongs to a historically complete train set or lineup.
        /// </summary>

        public bool? IsModelTrain { get; private set; }

        /// <summary>
        /// Secondary market reliability indicator framed for appraisal context (e.g. "Highly Accurate and Reliable", "High and
        /// Reliable", "Limited Market Data").
        /// </summary>

        public string? MarketValueConfidence { get; private set; }

        /// <summary>
        /// Concise disclaimer on valuation methods, features matched to current comps, and verification recommendations.
        /// </summary>

        public string? ValuationNotes { get; private set; }
        /// <summary>
        /// Empty and loaded mass in tons, used by the car physics setter. These are separate from
        /// the pound-based stencil weights.
        /// </summary>
        public decimal? LightWeightTons { get; private set; } // Physical mass of the car empty (tons)
        public decimal? LoadedWeightTons { get; private set; } // Physical mass of the car loaded (tons)

        /// <summary>
        /// Frontal area in square feet, used as the frontal-cross-section term in the Davis equation's aerodynamic drag coefficient.
        /// </summary>

        public decimal? CrossSectionAreaSqFt { get; private set; }
        public int? HorsepowerRating { get; private set; } // Locomotive power output (HP)
        public int? StartingTeLbf { get; private set; } // Starting Tractive Effort (lbf)
        public int? ContinuousTeLbf { get; private set; } // Continuous Tractive Effort (lbf)
        public decimal? TransitionSpeedMph { get; private set; } // Speed where Starting TE converts to Continuous TE
        public int? WeightOnDriversLbs { get; private set; } // Adhesion weight on rails (lbs)
        public decimal? AdhesionCoefficient { get; private set; } // Friction factor (0.0 - 1.0)
        public string? LocomotiveClassCode { get; private set; } // Matches PhysicsConfiguration Class

        /// <summary>
        /// Steam-only traction-model fields. Diesel/electric rows leave these null; the existing <see cref="WeightOnDriversLbs"/>
        /// remains the adhesion weight for both engine types.
        /// </summary>

        public decimal? DriverDiameterInches { get; private set; }
        public decimal? CylinderBoreInches { get; private set; }
        public decimal? CylinderStrokeInches { get; private set; }
        public int? BoilerPressurePsi { get; private set; }
        public decimal? FactorOfAdhesion { get; private set; }
        public string? ContactTypeEndA { get; private set; }
        public string? ContactTypeEndB { get; private set; }
        public decimal? DistFromEndA { get; private set; }
        public decimal? DistFromEndB { get; private set; }
        public bool IsWeathered { get; private set; }
        public bool HasSound { get; private set; }
        public bool HasDcc { get; private set; }
        public string? DccAddress { get; private set; }
        public string? PowerType { get; private set; }
        public Guid? DecoderDefinitionId { get; private set; }

        /// <summary>
        /// Link this car to a published DecoderDefinition's PK. Null = unknown / user never linked. The field-level brand / model columns
        /// below stay exactly as-is for now; this is purely an additive FK so we can start linking saved decoders to catalog entries
        /// without breaking the existing widget that reads raw model? values.
        /// </summary>

        public void SetDecoderDefinition(Guid? decoderDefinitionId)
        {
            DecoderDefinitionId = decoderDefinitionId;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Kernel FK. Null = standalone row (no kernel assigned). Non-null = the car is the lead or a numbered subordinate of the
        /// kernel; the lead carries IsKernelLead=true.
        /// </summary>

        public Guid? KernelId { get; private set; }
        public bool IsKernelLead { get; private set; }

        /// <summary>
        /// A Gen2 <see cref="CarLoad"/> currently riding on this car — the Gen2 load axis orthogonal to the legacy single-valued <see
        /// cref="LoadedWeightTons"/>. Stock identity only; stacks no capacity, weight, or cost.
        /// </summary>

        public Guid? CurrentLoadId { get; private set; }

        /// <summary>
        /// A kernel member may be a non-lead subordinate. A lead, however, must belong to a kernel.
        /// Clearing the kernel therefore requires isKernelLead to be false, which is the default.
        /// </summary>
        public void SetKernel(Guid? kernelId, bool isKernelLead = false)
        {
            if (!kernelId.HasValue && isKernelLead)
                throw new ArgumentException("A car outside a kernel cannot be its lead.", nameof(isKernelLead));
            KernelId = kernelId;
            IsKernelLead = isKernelLead;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Sets (or clears) the currently-loaded <see cref="CarLoad"/>. Mutating an assignment never mutates the load it references.
        /// </summary>

        public void SetCurrentLoad(Guid? currentLoadId)
        {
            CurrentLoadId = currentLoadId;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// FK to the sound profile this row adopted as its sound authority. Null = this row carries its own sound, or no sound
        /// source exists.
        /// </summary>

        public Guid? RcSoundProfileId { get; private set; }

        /// <inheritdoc cref="RcSoundProfileId"/>

        public void SetRcSoundProfile(Guid? rcSoundProfileId)
        {
            RcSoundProfileId = rcSoundProfileId;
            UpdatedAt = DateTime.UtcNow;
        }
        /// <summary>
        /// Pulling strength scanned from the decoder.
        /// </summary>

        public int? PullingCapacityLevel { get; private set; }
        public int? PullingCapacity2Percent { get; private set; }
        public int? PullingCapacity4Percent { get; private set; }
        public int? TopSpeedScaleMph { get; private set; }
        public string? DecoderBrand { get; private set; }

        /// <summary>
        /// The next members are read-only aliases over existing state. They hold no data of their
        /// own.
        /// </summary>
        public RollingStockType RollingStockType => Type;
        public bool DCCEquipped => HasDcc;
        public bool DCCSoundEquipped => HasSound;
        public string? ModelName => ModelNumber;
        /// <summary>
        /// This is null when the Organization navigation has not been loaded.
        /// </summary>
        public string? Owner => Organization?.Name;

        public string? DecoderModel { get; private set; }
        public string? DecoderManufacturer { get; private set; }
        public bool IsSoundEquipped => HasSound;

        public string? JmriId { get; private set; }
        public string? JmriRosterGroup { get; private set; }
        public DateTime? LastSyncedWithJmri { get; private set; }

        public string? ITrainId { get; private set; }
        public DateTime? LastSyncedWithITrain { get; private set; }
        public string? ITrainXmlData { get; private set; }

        [Obsolete("Moved to ThrottleSession (A4). Columns dropped in the pre-release contract wave.")]
        public int? CurrentSpeed { get; private set; } // Current throttle setting (0-28 for 28-step, 0-128 for 128-step)

        [Obsolete("Moved to ThrottleSession (A4). Columns dropped in the pre-release contract wave.")]
        public string? CurrentDirection { get; private set; }

        [Obsolete("Moved to ThrottleSession (A4). Columns dropped in the pre-release contract wave.")]
        public string? CurrentFunctionStates { get; private set; }

        [Obsolete("Moved to ThrottleSession (A4). Columns dropped in the pre-release contract wave.")]
        public DateTime? ThrottleAcquiredAt { get; private set; }

        [Obsolete("Moved to ThrottleSession (A4). Columns dropped in the pre-release contract wave.")]
        public string? ThrottleAcquiredBy { get; private set; }
        public decimal? OdometerMiles { get; private set; }
        public DateTime? OdometerLastUpdated { get; private set; }

        [Obsolete("Moved to ThrottleSession (A4). Columns dropped in the pre-release contract wave.")]
        public DateTime? LastThrottleCommandAt { get; private set; }

        [Obsolete("Moved to ThrottleSession (A4). Columns dropped in the pre-release contract wave.")]
        public void UpdateThrottleState(int speed, string direction, DateTime timestamp)
        {
            // The range 0..128 admits both 28-step values (0-28) and 128-step values in one check.
            // The mode itself is not recorded.
            if (speed < 0 || speed > 128)
                throw new ArgumentOutOfRangeException(nameof(speed), "Speed must be between 0 and 128");
            // Direction must match one of the stored values, ignoring case. The value is stored as
            // passed, so its casing can differ from the canonical form.
            if (!Enums.Hardware.ThrottleDirections.StoredValues.Contains(direction, StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException(
                    $"Direction must be one of: {string.Join(", ", Enums.Hardware.ThrottleDirections.StoredValues)}",
                    nameof(direction));

            CurrentSpeed = speed;
            CurrentDirection = direction;
            LastThrottleCommandAt = timestamp;
            UpdatedAt = timestamp;
        }

        [Obsolete("Moved to ThrottleSession (A4). Columns dropped in the pre-release contract wave.")]
        public void UpdateFunctionState(int functionNumber, bool isOn, DateTime timestamp)
        {
            if (functionNumber < 0 || functionNumber > 68)
                throw new ArgumentOutOfRangeException(nameof(functionNumber), "Function number must be between 0 and 68 per RCN-212");
            // Function states are kept as a JSON object keyed by the function number as text. A
            // null or empty column, or JSON that deserializes to null, starts from an empty map.
            // For example, turning F5 on from an empty state stores {"5":true}. Turning it off
            // afterwards stores {"5":false}, and does not remove the key.
            var states = !string.IsNullOrEmpty(CurrentFunctionStates)
                ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, bool>>(CurrentFunctionStates)
                  ?? new Dictionary<string, bool>()
                : new Dictionary<string, bool>();
            states[functionNumber.ToString()] = isOn;
            CurrentFunctionStates = System.Text.Json.JsonSerializer.Serialize(states);
            LastThrottleCommandAt = timestamp;
            UpdatedAt = timestamp;
        }

        [Obsolete("Moved to ThrottleSession (A4). Columns dropped in the pre-release contract wave.")]
        public void AcquireThrottle(string acquiredBy, DateTime timestamp)
        {
            ThrottleAcquiredBy = acquiredBy;
            ThrottleAcquiredAt = timestamp;
            UpdatedAt = timestamp;
        }

        [Obsolete("Moved to ThrottleSession (A4). Columns dropped in the pre-release contract wave.")]
        public void ReleaseThrottle(DateTime timestamp)
        {
            ThrottleAcquiredBy = null;
            ThrottleAcquiredAt = null;
            // Release forces a stop state: speed 0 and direction "Stopped". Function states and
            // LastThrottleCommandAt are left as they were.
            CurrentSpeed = 0;
            CurrentDirection = "Stopped";
            UpdatedAt = timestamp;
        }

        public void IncrementOdometer(decimal scaleMiles, DateTime timestamp)
        {
            // A null odometer counts as zero. For example, null plus 12.5 gives 12.5.
            OdometerMiles = (OdometerMiles ?? 0) + scaleMiles;
            OdometerLastUpdated = timestamp;
            UpdatedAt = timestamp;
        }

        public DateTime? LastOperatedAt { get; private set; }
        public Guid? CurrentTrainId { get; private set; }
        public virtual Train? CurrentTrain { get; private set; }
        public string? OperationalStatus { get; private set; }

        public void RecordOperation(DateTime timestamp)
        {
            LastOperatedAt = timestamp;
            UpdatedAt = timestamp;
        }

        public void AssignToTrain(Guid trainId, DateTime timestamp)
        {
            CurrentTrainId = trainId;
            UpdatedAt = timestamp;
        }

        public void RemoveFromTrain(DateTime timestamp)
        {
            CurrentTrainId = null;
            UpdatedAt = timestamp;
        }

        public void SetOperationalStatus(string status, DateTime timestamp)
        {
            OperationalStatus = status;
            UpdatedAt = timestamp;
        }

        public ItemCondition Condition { get; private set; }
        public string? ConditionAssessment { get; private set; }
        public decimal? PurchasePrice { get; private set; }
        public DateTime? PurchaseDate { get; private set; }
        public string? PurchaseFrom { get; private set; }
        public decimal? CurrentValue { get; private set; }
        public DateTime? LastValuationDate { get; private set; }
        public decimal? InsuranceValue { get; private set; }
        public DateTime? AppraisalDate { get; private set; }
        public string? InsuranceNotes { get; private set; }
        public Guid? LocationId { get; private set; }
        public virtual Location? Location { get; private set; }
        public string? StorageLocation { get; private set; }
        public string? DisplayStatus { get; private set; }
        public string? ServiceStatus { get; private set; }
        public string? ConsistName { get; private set; }
        public VisionAnalysisResult? VisionResults { get; private set; }
        public decimal? VisionConfidence { get; private set; }
        public DateTime? LastAnalyzedAt { get; private set; }
        public string? Model3DUrl { get; private set; }
        public DateTime? Model3DGeneratedAt { get; private set; }
        public string? Model3DStatus { get; private set; }
        public string? QrCodeId { get; private set; }
        public string? QrCodeUrl { get; private set; }
        public bool IsPublicQr { get; private set; }
        public DateTime? QrCodeGeneratedAt { get; private set; }
        public bool IsAvailableForLoan { get; private set; }
        public bool IsCurrentlyLoaned { get; private set; }
        public Guid? CurrentLoanId { get; private set; }
        public string? Notes { get; private set; }
        public string? PublicDescription { get; private set; }
        public string? HasOriginalBox { get; private set; }
        public string? MissingParts { get; private set; }
        public string? Modifications { get; private set; }
        public string? ProductLine { get; private set; }
        public bool IsDuplicate { get; private set; }
        public Guid? ParentItemId { get; private set; }
        public Guid? DuplicateGroupId { get; private set; }
        public bool IsDuplicateGroupParent { get; private set; }

        public void AssignToDuplicateGroup(Guid groupId, bool isParent)
        {
            // An empty group id is rejected. Use ClearDuplicateGroup to leave a group.
            if (groupId == Guid.Empty)
                throw new ArgumentException("GroupId cannot be empty", nameof(groupId));

            DuplicateGroupId = groupId;
            IsDuplicateGroupParent = isParent;
            UpdatedAt = DateTime.UtcNow;
        }

        public void ClearDuplicateGroup()
        {
            // Clearing the group also drops the parent flag, so a row never holds the parent role
            // without a group.
            DuplicateGroupId = null;
            IsDuplicateGroupParent = false;
            UpdatedAt = DateTime.UtcNow;
        }

        public bool IsDraft { get; private set; }
        public DateTime? LastEditedAt { get; private set; }
        public virtual MarketplaceListing? ActiveListing { get; private set; }
        public virtual PhysicsProfile? PhysicsProfile { get; private set; }

        public void RequestPhysicsRecompute()
        {
            // Only a request event is raised, carrying the row Id and tenant. No physics values
            // change here.
            AddDomainEvent(new RollingStockPhysicsRecomputeRequestedEvent(Id, OrganizationId));
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetCarPhysicsSpecs(decimal? lightWeightTons, decimal? loadedWeightTons, decimal? crossSectionAreaSqFt = null)
        {
            // Nulls pass, and each null argument clears its stored value.
            if (lightWeightTons < 0)
                throw new ArgumentException("Light weight tons must be non-negative", nameof(lightWeightTons));
            if (loadedWeightTons < 0)
                throw new ArgumentException("Loaded weight tons must be non-negative", nameof(loadedWeightTons));
            if (crossSectionAreaSqFt < 0)
                throw new ArgumentException("Cross-section area must be non-negative", nameof(crossSectionAreaSqFt));

            LightWeightTons = lightWeightTons;
            LoadedWeightTons = loadedWeightTons;
            CrossSectionAreaSqFt = crossSectionAreaSqFt;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetLocomotivePhysicsSpecs(int? horsepowerRating, int? startingTeLbf, int? continuousTeLbf,
            decimal? transitionSpeedMph, int? weightOnDriversLbs, decimal? adhesionCoefficient, string? locomotiveClassCode)
        {
            // Lifted comparisons on null are false, so every null argument passes these checks and
            // is stored as null. Tractive effort and weight on drivers are not range-checked.
            if (horsepowerRating < 0)
                throw new ArgumentException("Horsepower must be non-negative", nameof(horsepowerRating));
            // Null passes this check, because the property pattern never matches null. The
            // coefficient is a 0..1 fraction, whereas prototype confidence uses 0..100.
            if (adhesionCoefficient is < 0m or > 1m)
                throw new ArgumentException("Adhesion coefficient must be 0.0..1.0", nameof(adhesionCoefficient));
            if (transitionSpeedMph < 0)
                throw new ArgumentException("Transition speed must be non-negative", nameof(transitionSpeedMph));

            HorsepowerRating = horsepowerRating;
            StartingTeLbf = startingTeLbf;
            ContinuousTeLbf = continuousTeLbf;
            TransitionSpeedMph = transitionSpeedMph;
            WeightOnDriversLbs = weightOnDriversLbs;
            AdhesionCoefficient = adhesionCoefficient;
            // The class code is trimmed and upper-cased so that it compares consistently against
            // PhysicsConfiguration class codes.
            LocomotiveClassCode = locomotiveClassCode?.Trim().ToUpperInvariant();
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetSteamPhysicsSpecs(decimal? driverDiameterInches, decimal? cylinderBoreInches, decimal? cylinderStrokeInches,
            int? boilerPressurePsi, int? weightOnDriversLbs, decimal? factorOfAdhesion, int? startingTeLbf = null)
        {
            // This exception names no parameter, because it covers all three geometry values at
            // once. Nulls pass.
            if (driverDiameterInches < 0 || cylinderBoreInches < 0 || cylinderStrokeInches < 0)
                throw new ArgumentException("Steam geometry dimensions must be non-negative");
            if (boilerPressurePsi < 0)
                throw new ArgumentException("Boiler pressure must be non-negative", nameof(boilerPressurePsi));

            DriverDiameterInches = driverDiameterInches;
            CylinderBoreInches = cylinderBoreInches;
            CylinderStrokeInches = cylinderStrokeInches;
            BoilerPressurePsi = boilerPressurePsi;
            // WeightOnDriversLbs is shared with SetLocomotivePhysicsSpecs. Whichever setter runs
            // last wins, including when it passes null.
            WeightOnDriversLbs = weightOnDriversLbs;
            FactorOfAdhesion = factorOfAdhesion;
            // Starting tractive effort is replaced only when supplied, so a steam call without it
            // keeps the value set by SetLocomotivePhysicsSpecs.
            if (startingTeLbf.HasValue)
                StartingTeLbf = startingTeLbf;
            UpdatedAt = DateTime.UtcNow;
        }

        public string Name { get; private set; } = string.Empty;
        public string ReportingMark { get; private set; } = string.Empty;
        public string RoadName { get; private set; } = string.Empty;
        public IdentificationSystem IdentificationSystem { get; private set; } = IdentificationSystem.AAR;

        /// <summary>
        /// QCN-1 § Disposition — real-property core axis (physically owned / shared asset / leased in / virtual), orthogonal to managed
        /// actions such as Loan and Rent. Default PhysicallyOwned is corpus-truthful: every pre-existing row is
        /// literally owned property, so no backfill is needed — only the default is added.
        /// </summary>

        public EquipmentDisposition Disposition { get; private set; } = EquipmentDisposition.PhysicallyOwned;
        public string Scale { get; private set; } = string.Empty;
        public RailroadEra IntroducedEra { get; private set; } = RailroadEra.Modern;

        public bool IsDetectable { get; private set; } = true;
        public Dictionary<string, object>? CustomFields { get; private set; } = new();
        public List<string>? Tags { get; private set; } = new();
        public bool IsActive { get; private set; } = true;
        public RollingStockStatus Status { get; private set; } = RollingStockStatus.Active;
        public virtual ICollection<MaintenanceRecord>? MaintenanceRecords { get; private set; } = new List<MaintenanceRecord>();
        public virtual ICollection<OwnershipHistory>? OwnershipHistory { get; private set; } = new List<OwnershipHistory>();
        public virtual ICollection<RollingStockVisionFinding>? VisionFindings { get; private set; } = new List<RollingStockVisionFinding>();

        /// <summary>
        /// This is the parameterless constructor used by JSON deserialization. It gives every
        /// collection and dictionary a fresh empty instance, so the mutators can dereference them.
        /// </summary>
        [System.Text.Json.Serialization.JsonConstructor]
        public RollingStock()
        {
            MaintenanceRecords = new List<MaintenanceRecord>();
            OwnershipHistory = new List<OwnershipHistory>();
            VisionFindings = new List<RollingStockVisionFinding>();
            Tags = new List<string>();
            CustomFields = new Dictionary<string, object>();
        }

        public static RollingStock Create(
            Guid organizationId,
            string reportingMark,
            string roadName,
            RollingStockType type,
            string scale,
            string? roadNumber = null,
            RailroadEra introducedEra = RailroadEra.Modern,
            RailroadEra? retiredEra = null)
        {
            if (string.IsNullOrWhiteSpace(roadName))
                throw new ArgumentException("Road name is required", nameof(roadName));
            if (string.IsNullOrWhiteSpace(scale))
                throw new ArgumentException("Scale is required", nameof(scale));
            // Eras compare by enum order. An equal introduced and retired era is allowed.
            if (retiredEra.HasValue && retiredEra.Value < introducedEra)
                throw new ArgumentException("RetiredEra must be >= IntroducedEra.", nameof(retiredEra));

            // A null reporting mark becomes an empty string, and any mark is trimmed and
            // upper-cased. A blank or whitespace road number is stored as null rather than an
            // empty string.
            var normalizedMark = (reportingMark ?? string.Empty).Trim().ToUpperInvariant();
            var normalizedNumber = (roadNumber ?? string.Empty).Trim();
            var normalizedRoadNumber = string.IsNullOrWhiteSpace(normalizedNumber) ? null : normalizedNumber;

            var rollingStock = new RollingStock
            {
                OrganizationId = organizationId,
                ReportingMark = normalizedMark,
                RoadNumber = normalizedRoadNumber,
                RoadName = roadName,
                Type = type,
                Scale = scale,
                Condition = ItemCondition.Good,
                IntroducedEra = introducedEra,
                RetiredEra = retiredEra,
                CreatedAt = DateTime.UtcNow
            };

            // Auto-generate Name from road initials + road number when not explicitly set
            rollingStock.Name = DeriveName(rollingStock.ReportingMark, rollingStock.RoadNumber, rollingStock.Type, rollingStock.Scale);

            // The created event is raised only after Name has been set, so handlers see the
            // derived name.
            rollingStock.AddDomainEvent(new RollingStockCreatedEvent(rollingStock));
            return rollingStock;
        }

        /// <summary>
        /// Creates an item from what a wishlist entry knows: maker, model number and scale; the
        /// road may be left empty and there is no reporting mark.
        /// </summary>
        public static RollingStock Create(
            Guid organizationId,
            RollingStockType type,
            string road,
            string manufacturer,
            string scale,
            string? modelNumber,
            RailroadEra era)
        {
            if (string.IsNullOrWhiteSpace(scale))
                throw new ArgumentException("Scale is required", nameof(scale));

            var rollingStock = new RollingStock
            {
                OrganizationId = organizationId,
                ReportingMark = string.Empty,
                RoadName = road ?? string.Empty,
                Type = type,
                Scale = scale,
                Manufacturer = manufacturer,
                ModelNumber = modelNumber,
                Condition = ItemCondition.Good,
                IntroducedEra = era,
                CreatedAt = DateTime.UtcNow
            };
            rollingStock.Name = DeriveName(rollingStock.ReportingMark, rollingStock.RoadNumber, rollingStock.Type, rollingStock.Scale);
            rollingStock.AddDomainEvent(new RollingStockCreatedEvent(rollingStock));
            return rollingStock;
        }

        public void UpdateBasicInfo(string reportingMark, string roadName, string roadNumber, RollingStockType type, string scale)
        {
            ReportingMark = reportingMark.ToUpperInvariant();
            RoadName = roadName;
            RoadNumber = roadNumber;
            Type = type;
            Scale = scale;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateTechnicalSpecs(string? manufacturer, string? modelNumber, string? manufacturerSku = null, int? yearManufactured = null)
        {
            Manufacturer = manufacturer;
            ModelNumber = modelNumber;
            ManufacturerSku = manufacturerSku;
            YearManufactured = yearManufactured;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdatePhysicalCharacteristics(decimal? length, decimal? width, decimal? height, decimal? weight, string? color,
            string? wheelArrangement = null, string? minimumRadius = null)
        {
            Length = length;
            Width = width;
            Height = height;
            Weight = weight;
            Color = color;
            WheelArrangement = wheelArrangement;
            MinimumRadius = minimumRadius;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateOperationalDetails(string? couplerType, string? truckType, bool hasSound, bool hasDcc, string? dccAddress,
            string? powerType = null, string? decoderBrand = null)
        {
            CouplerType = couplerType;
            TruckType = truckType;
            HasSound = hasSound;
            HasDcc = hasDcc;
            // The DCC address is kept only when the row is DCC-equipped. Passing hasDcc false
            // always clears it.
            DccAddress = hasDcc ? dccAddress : null;
            PowerType = powerType;
            DecoderBrand = decoderBrand;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateVisionPhysicalDetails(string? frameMaterial = null, string? weightDistribution = null)
        {
            FrameMaterial = frameMaterial;
            WeightDistribution = weightDistribution;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateVisionMechanicalDetails(string? wheelProfile = null, string? electricalPickupType = null, string? brakeSystemType = null)
        {
            WheelProfile = wheelProfile;
            ElectricalPickupType = electricalPickupType;
            BrakeSystemType = brakeSystemType;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateVisionRoofDetails(string? roofType = null, string? roofWalkwayType = null,
            string? grabIronType = null, string? dynamicBrakeType = null)
        {
            RoofType = roofType;
            RoofWalkwayType = roofWalkwayType;
            GrabIronType = grabIronType;
            DynamicBrakeType = dynamicBrakeType;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateVisionLightingDetails(string? headlightType = null, string? markerLightsType = null,
            bool? ditchLights = null, bool? rotatingBeacon = null)
        {
            HeadlightType = headlightType;
            MarkerLightsType = markerLightsType;
            DitchLights = ditchLights;
            RotatingBeacon = rotatingBeacon;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateVisionInteriorDetails(bool? crewFiguresIncluded = null, string? interiorDetailLevel = null,
            string? interiorLightingType = null, string? controlStandType = null)
        {
            CrewFiguresIncluded = crewFiguresIncluded;
            InteriorDetailLevel = interiorDetailLevel;
            InteriorLightingType = interiorLightingType;
            ControlStandType = controlStandType;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateVisionPaintDetails(string? paintSchemeVariant = null, string? weatheringPattern = null,
            string? decalsApplied = null, string? customPaintwork = null)
        {
            PaintSchemeVariant = paintSchemeVariant;
            WeatheringPattern = weatheringPattern;
            DecalsApplied = decalsApplied;
            CustomPaintwork = customPaintwork;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateVisionPackagingDetails(string? catalogNumber = null, string? upcBarcode = null,
            string? boxCondition = null, decimal? msrpOriginal = null, string? limitedEditionNumber = null, string? packagingType = null)
        {
            CatalogNumber = catalogNumber;
            UpcBarcode = upcBarcode;
            BoxCondition = boxCondition;
            MsrpOriginal = msrpOriginal;
            LimitedEditionNumber = limitedEditionNumber;
            PackagingType = packagingType;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateVisionProvenanceDetails(string? originalOwner = null, string? purchaseMethod = null,
            string? sellerName = null, string? invoiceNumber = null)
        {
            OriginalOwner = originalOwner;
            PurchaseMethod = purchaseMethod;
            SellerName = sellerName;
            InvoiceNumber = invoiceNumber;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateVisionModificationDetails(string? factoryUpgrades = null, string? customModifications = null,
            string? replacementParts = null)
        {
            FactoryUpgrades = factoryUpgrades;
            CustomModifications = customModifications;
            ReplacementParts = replacementParts;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Narrow updater for the Vision descriptive surface (buildDate, historical narrative, valuation context).
        /// </summary>
        public void UpdateVisionDescriptiveDetails(DateOnly? buildDate = null, int? yearBuilt = null,
            string? buildDateRaw = null, string? usage = null, string? railroadHistory = null, string? technicalDetails = null,
            string? identificationCertainty = null, bool? isModelTrain = null, string? marketValueConfidence = null,
            string? valuationNotes = null)
        {
            BuildDate = buildDate;
            YearBuilt = yearBuilt;
            BuildDateRaw = buildDateRaw;
            Usage = usage;
            RailroadHistory = railroadHistory;
            TechnicalDetails = technicalDetails;
            IdentificationCertainty = identificationCertainty;
            IsModelTrain = isModelTrain;
            MarketValueConfidence = marketValueConfidence;
            ValuationNotes = valuationNotes;
            UpdatedAt = DateTime.UtcNow;
        }

        public void ReplaceVisionFindings(IEnumerable<(VisionFindingType Type, string Value)> findings)
        {
            // Existing findings are cleared first, so this is a full replacement. An empty input
            // leaves no findings.
            VisionFindings!.Clear();
            // Blank values are skipped and the rest are trimmed. Duplicate pairs are kept as
            // separate findings.
            foreach (var f in findings.Where(f => !string.IsNullOrWhiteSpace(f.Value)))
            {
                VisionFindings.Add(RollingStockVisionFinding.Create(OrganizationId, Id, f.Type, f.Value.Trim()));
            }
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetVisionConfidence(decimal confidence)
        {
            VisionConfidence = confidence;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Choosing a catalog classification discards any free-text overrides. Call
        /// SetClassificationOverride afterwards if an override should stay.
        /// </summary>
        public void SetClassification(int? categoryId, int? subTypeId)
        {
            CategoryId = categoryId;
            SubTypeId = subTypeId;
            TypeOverride = null;
            SubTypeOverride = null;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetClassificationOverride(string? typeOverride, string? subTypeOverride)
        {
            TypeOverride = typeOverride;
            SubTypeOverride = subTypeOverride;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Precedence is a non-blank override first, then the loaded Category name, then the Type
        /// enum name. This is never null or empty.
        /// </summary>
        public string GetEffectiveCategoryName() =>
            !string.IsNullOrWhiteSpace(TypeOverride) ? TypeOverride! : Category?.Name ?? Type.ToString();

        /// <summary>
        /// Precedence matches the category name, but falls back to an empty string rather than to
        /// the enum.
        /// </summary>
        public string GetEffectiveSubTypeName() =>
            !string.IsNullOrWhiteSpace(SubTypeOverride) ? SubTypeOverride! : SubType?.Name ?? string.Empty;

        /// <summary>
        /// Weight specifications for AAR/Prorail/Rail Europe vehicles.
        /// </summary>
        public void UpdateWeightSpecifications(int? lightWeightLbs = null, int? loadLimitLbs = null, int? capacityLbs = null, int? grossRailLoadLbs = null,
            decimal? tareWeightKg = null, decimal? payloadCapacityKg = null, decimal? grossWeightKg = null)
        {
            LightWeightLbs = lightWeightLbs;
            LoadLimitLbs = loadLimitLbs;
            CapacityLbs = capacityLbs;
            GrossRailLoadLbs = grossRailLoadLbs;
            TareWeightKg = tareWeightKg;
            PayloadCapacityKg = payloadCapacityKg;
            GrossWeightKg = grossWeightKg;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// External exterior dimensions for AAR/Prorail/Rail Europe vehicles.
        /// </summary>
        public void UpdateExternalDimensions(decimal? eavesWidthFt = null, decimal? eavesHeightFt = null,
            decimal? extremeWidthFt = null, decimal? extremeHeightFt = null,
            int? lengthMm = null, int? widthMm = null, int? heightMm = null)
        {
            EavesWidthFt = eavesWidthFt;
            EavesHeightFt = eavesHeightFt;
            ExtremeWidthFt = extremeWidthFt;
            ExtremeHeightFt = extremeHeightFt;
            LengthMm = lengthMm;
            WidthMm = widthMm;
            HeightMm = heightMm;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Internal cargo dimensions for AAR/Prorail/Rail Europe vehicles.
        /// </summary>
        public void UpdateInternalDimensions(decimal? insideLengthFt = null, decimal? insideWidthFt = null,
            decimal? insideHeightFt = null, int? volumeCubicFeet = null, int? volumeCubicMeters = null)
        {
            InsideLengthFt = insideLengthFt;
            InsideWidthFt = insideWidthFt;
            InsideHeightFt = insideHeightFt;
            VolumeCubicFeet = volumeCubicFeet;
            VolumeCubicMeters = volumeCubicMeters is null ? null : volumeCubicMeters.Value;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Loading gauge clearance and gauge physical specifications.
        /// </summary>
        public void UpdateLoadingGaugeAndClearance(string? clearancePlate = null, bool? exceedsClearance = null,
            string? gaugeType = null, int? gaugeWidthMm = null, decimal? maxAxleLoadTonnes = null,
            string? preferredMeasurementSystem = null)
        {
            ClearancePlate = clearancePlate;
            ExceedsClearance = exceedsClearance;
            GaugeType = gaugeType;
            GaugeWidthMm = gaugeWidthMm;
            MaxAxleLoadTonnes = maxAxleLoadTonnes;
            PreferredMeasurementSystem = preferredMeasurementSystem;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdatePurchaseInfo(decimal? purchasePrice, DateTime? purchaseDate, string? purchaseFrom = null, decimal? insuranceValue = null)
        {
            PurchasePrice = purchasePrice;
            // The purchase date is normalized to UTC through ToUtc. A null clears the stored date.
            PurchaseDate = purchaseDate is null ? null : ToUtc(purchaseDate.Value);
            PurchaseFrom = purchaseFrom;
            InsuranceValue = insuranceValue;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Unspecified kinds are relabelled as UTC without shifting the clock value. Only Local
        /// values are converted. For example, an Unspecified 14:00 stays 14:00 UTC, while a Local
        /// 14:00 at UTC+2 becomes 12:00 UTC.
        /// </summary>
        private static DateTime ToUtc(DateTime value) => value.Kind switch
        {
            DateTimeKind.Unspecified => DateTime.SpecifyKind(value, DateTimeKind.Utc),
            DateTimeKind.Utc => value,
            _ => value.ToUniversalTime(),
        };

        public void UpdateCondition(ItemCondition condition, string? conditionAssessment = null)
        {
            Condition = condition;
            ConditionAssessment = conditionAssessment;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetValuation(decimal value)
        {
            CurrentValue = value;
            LastValuationDate = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;

            // The valuation event is raised after CurrentValue and LastValuationDate are set, so
            // handlers see the new values.
            AddDomainEvent(new RollingStockValuatedEvent(this, value));
        }

        public void UpdateLocation(Guid? locationId, string? storageLocation)
        {
            LocationId = locationId;
            StorageLocation = storageLocation;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateCollectionManagement(string? displayStatus, string? serviceStatus, string? consistName)
        {
            DisplayStatus = displayStatus;
            ServiceStatus = serviceStatus;
            ConsistName = consistName;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateExtendedInfo(string? publicDescription, string? hasOriginalBox, string? missingParts,
            string? modifications, string? productLine)
        {
            PublicDescription = publicDescription;
            HasOriginalBox = hasOriginalBox;
            MissingParts = missingParts;
            Modifications = modifications;
            ProductLine = productLine;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetEra(string? era)
        {
            Era = era?.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Sets the introduced/retired era envelope.
        /// </summary>
        public void SetEraEnvelope(RailroadEra introducedEra, RailroadEra? retiredEra)
        {
            // The same ordering rule as Create applies: the retired era may not precede the
            // introduced era.
            if (retiredEra.HasValue && retiredEra.Value < introducedEra)
                throw new ArgumentException("RetiredEra must be >= IntroducedEra.", nameof(retiredEra));
            IntroducedEra = introducedEra;
            RetiredEra = retiredEra;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetCouplerType(string? couplerType)
        {
            CouplerType = couplerType?.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetColor(string? color)
        {
            Color = color?.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetTruckType(string? truckType)
        {
            TruckType = truckType?.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetAarType(string? aarType)
        {
            AarType = aarType?.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetSubType(string? subType)
        {
            LegacySubType = subType?.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Locomotive class label (parity with <see cref="SetAarType"/>). Trimmed only; range validation lives at the seed/UI boundary
        /// because US/Euro/Asian/African labels share no constant shape.
        /// </summary>
        public void SetClass(string? className)
        {
            Class = className?.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetWheelArrangement(string? wheelArrangement)
        {
            WheelArrangement = wheelArrangement?.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetMinimumRadius(string? minimumRadius)
        {
            MinimumRadius = minimumRadius?.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetNotes(string? notes)
        {
            Notes = notes;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateManufacturer(string manufacturer)
        {
            Manufacturer = manufacturer.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateType(RollingStockType type)
        {
            Type = type;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetIsPowered(bool? isPowered)
        {
            IsPowered = isPowered;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetHasDiaphragms(bool? hasDiaphragms)
        {
            HasDiaphragms = hasDiaphragms;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetCustomField1(string? value)
        {
            CustomField1 = value?.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetCustomField2(string? value)
        {
            CustomField2 = value?.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetDecoderInfo(string? manufacturer, string? model)
        {
            DecoderManufacturer = manufacturer;
            DecoderModel = model;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetJmriSync(string? jmriId, string? rosterGroup = null)
        {
            JmriId = jmriId;
            JmriRosterGroup = rosterGroup;
            // The sync time is stamped even when jmriId is null.
            LastSyncedWithJmri = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetITrainSync(string? itrainId, string? xmlData = null)
        {
            ITrainId = itrainId;
            // A null xmlData keeps the previously stored XML. The sync timestamp is refreshed
            // either way.
            ITrainXmlData = xmlData ?? ITrainXmlData;
            LastSyncedWithITrain = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetVisionAnalysisResults(VisionAnalysisResult results, decimal confidence)
        {
            VisionResults = results;
            VisionConfidence = confidence;
            LastAnalyzedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;

            // The analyzed event is raised after the results, confidence and analysis time are
            // stored.
            AddDomainEvent(new RollingStockAnalyzedEvent(this, results));
        }

        public void SetWeathering(bool isWeathered)
        {
            // UpdatedAt changes only when the flag actually flips.
            if (IsWeathered != isWeathered)
            {
                IsWeathered = isWeathered;
                UpdatedAt = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Marks this equipment as Authentic Kit-Bashed — ResinCast model blending multiple donor kits (e.g. an "AC4400CW" mounted on
        /// SD70MAC trucks). Stored in the generic CustomFields dictionary under the well-known key <c>isKitBashed</c>; the
        /// marketplace-listing form surfaces it as an explicit operator toggle, malformed-string input falls through to false.
        /// </summary>
        public void SetKitbashed(bool isKitbashed)
        {
            // Setting true always writes the key and stamps UpdatedAt. Clearing stamps UpdatedAt
            // only when the key was actually present, so repeated false calls leave the row
            // untouched.
            if (isKitbashed)
                SetCustomField(KitbashedFieldKey, true);
            else if (CustomFields!.Remove(KitbashedFieldKey))
                UpdatedAt = DateTime.UtcNow;
        }

        private const string KitbashedFieldKey = "isKitBashed";
        private const string DefaultPostSaleFieldKey = "postSaleActionDefault";

        private const string ThrottleStateObsoleteMessage = "Moved to ThrottleSession (A4). Columns dropped in the pre-release contract wave.";

        /// <summary>
        /// The stored value can be a boxed bool written by SetKitbashed, or a string after a round
        /// trip through storage. ToString on a boxed true gives "True", and bool.TryParse accepts
        /// it without regard to case. A missing key, null, or any unparseable text reads as false.
        /// </summary>
        public bool IsKitBashed =>
            (CustomFields?.TryGetValue(KitbashedFieldKey, out var raw) ?? false)
            && bool.TryParse(raw?.ToString(), out var parsed)
            && parsed;

        /// <summary>
        /// Per-row default for the post-sale automation engine. Lives in the same <see cref="CustomFields"/> dictionary as
        /// <see cref="IsKitBashed"/> rather than as a dedicated column; the marketplace-listing form prefills its post-sale action picker
        /// from this value, and null leaves the form default in effect.
        /// </summary>
        public PostSaleAction? DefaultPostSaleAction
        {
            get
            {
                // The value is stored as the enum name by SetDefaultPostSaleAction. Enum.TryParse
                // also accepts a numeric string. A missing key or unparseable text yields null
                // rather than a default member.
                return (CustomFields?.TryGetValue(DefaultPostSaleFieldKey, out var raw) ?? false)
                    && Enum.TryParse<PostSaleAction>(raw?.ToString(), out var parsed)
                    ? parsed
                    : null;
            }
        }

        /// <summary>
        /// Writes the well-known <c>postSaleActionDefault</c> key into CustomFields. Passing null removes the entry so downstream
        /// readers see the absent state rather than an empty string.
        /// </summary>
        public void SetDefaultPostSaleAction(PostSaleAction? action)
        {
            // Setting a value stores the enum name as a string. Clearing removes the key and
            // stamps UpdatedAt only when something was removed.
            if (action.HasValue)
                SetCustomField(DefaultPostSaleFieldKey, action.Value.ToString());
            else if (CustomFields?.Remove(DefaultPostSaleFieldKey) ?? false)
                UpdatedAt = DateTime.UtcNow;
        }

        public void SetIdentificationSystem(IdentificationSystem system)
        {
            IdentificationSystem = system;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetPrivateOwner(bool isPrivateOwner)
        {
            IsPrivateOwner = isPrivateOwner;
            UpdatedAt = DateTime.UtcNow;
        }

        // Owner-supplied international identification mutators; each also switches the IdentificationSystem.
        public void SetUicIdentification(string europeanVehicleNumber, string? vehicleKeeperMarking = null,
            string? countryCode = null, string? interoperabilityCode = null)
        {
            // Each identification mutator switches IdentificationSystem. Fields belonging to other
            // numbering schemes are left as they were.
            IdentificationSystem = IdentificationSystem.UIC;
            EuropeanVehicleNumber = europeanVehicleNumber?.Trim();
            // The keeper marking is upper-cased as well as trimmed. The other UIC parts are only
            // trimmed.
            VehicleKeeperMarking = vehicleKeeperMarking?.Trim().ToUpperInvariant();
            CountryCode = countryCode?.Trim();
            InteroperabilityCode = interoperabilityCode?.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetChineseIdentification(string typePrefix, string serialNumber, string? typeName = null)
        {
            IdentificationSystem = IdentificationSystem.Chinese;
            ChineseTypePrefix = typePrefix?.Trim();
            ChineseSerialNumber = serialNumber?.Trim();
            ChineseTypeName = typeName?.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetJapaneseIdentification(string classCode, string? seriesNumber = null, string? unitNumber = null)
        {
            IdentificationSystem = IdentificationSystem.Japanese;
            JapaneseClassCode = classCode?.Trim();
            JapaneseSeriesNumber = seriesNumber?.Trim();
            JapaneseUnitNumber = unitNumber?.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetIndianIdentification(string zonalCode, string serialNumber, string? hindiAbbreviation = null)
        {
            IdentificationSystem = IdentificationSystem.Indian;
            IndianZonalCode = zonalCode?.Trim();
            IndianSerialNumber = serialNumber?.Trim();
            IndianHindiAbbreviation = hindiAbbreviation?.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetOsjdIdentification(string osjdCode)
        {
            IdentificationSystem = IdentificationSystem.OSJD;
            OsjdCode = osjdCode?.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetAustralianIdentification(string operatorCode, string classNumber)
        {
            IdentificationSystem = IdentificationSystem.Australian;
            AustralianOperatorCode = operatorCode?.Trim();
            AustralianClassNumber = classNumber?.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetUrvisIdentification(string urvisIdentifier)
        {
            IdentificationSystem = IdentificationSystem.URVIS;
            UrvisIdentifier = urvisIdentifier?.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetCustomIdentification(string customIdentifier)
        {
            IdentificationSystem = IdentificationSystem.Custom;
            CustomIdentifier = customIdentifier?.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetAlternateIdentifiers(string alternateIdentifiersJson)
        {
            AlternateIdentifiers = alternateIdentifiersJson?.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        public void LinkToPrototype(Guid prototypeId, decimal confidence)
        {
            // Confidence is on a 0..100 percent scale, and both bounds are inclusive.
            if (confidence < 0 || confidence > 100)
                throw new ArgumentException("Confidence must be between 0 and 100", nameof(confidence));

            PrototypeId = prototypeId;
            HasPrototypeMatch = true;
            PrototypeMatchConfidence = confidence;
            PrototypeMatchedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        public void MarkPrototypeResearchAttempted()
        {
            // This stamps PrototypeMatchedAt without creating a link. A non-null timestamp with
            // HasPrototypeMatch false therefore records a research attempt that found no match.
            PrototypeMatchedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UnlinkPrototype()
        {
            // All four prototype fields are reset together, including the research-attempt
            // timestamp.
            PrototypeId = null;
            HasPrototypeMatch = false;
            PrototypeMatchConfidence = null;
            PrototypeMatchedAt = null;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdatePrototypeConfidence(decimal confidence)
        {
            if (confidence < 0 || confidence > 100)
                throw new ArgumentException("Confidence must be between 0 and 100", nameof(confidence));

            // Both the flag and the id must be present. After UnlinkPrototype this always throws.
            if (!HasPrototypeMatch || !PrototypeId.HasValue)
                throw new InvalidOperationException("Cannot update confidence without a prototype link");

            PrototypeMatchConfidence = confidence;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// This overwrites any existing entry under the same key. Dictionary keys compare with case
        /// sensitivity here, so "isKitBashed" and "IsKitBashed" would be two separate entries.
        /// </summary>
        public void SetCustomField(string key, object value)
        {
            CustomFields![key] = value;
            UpdatedAt = DateTime.UtcNow;
        }

        public void RemoveCustomField(string key)
        {
            // UpdatedAt changes only when the key existed.
            if (CustomFields!.Remove(key))
                UpdatedAt = DateTime.UtcNow;
        }

        public void AddTags(params string[] tags)
        {
            // Blank tags are skipped. Duplicates are detected without regard to case, both against
            // existing tags and within the same call, and the first spelling seen is kept.
            // UpdatedAt is stamped even when nothing is added.
            foreach (var tag in tags.Where(t => !string.IsNullOrWhiteSpace(t)))
            {
                if (!Tags!.Contains(tag, StringComparer.OrdinalIgnoreCase))
                    Tags.Add(tag);
            }
            UpdatedAt = DateTime.UtcNow;
        }

        public void RemoveTags(params string[] tags)
        {
            foreach (var tag in tags)
                Tags!.RemoveAll(t => t.Equals(tag, StringComparison.OrdinalIgnoreCase));
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateNotes(string? notes)
        {
            Notes = notes;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Status, IsDraft and IsActive are set together so the three stay consistent. Both draft
        /// transitions also stamp LastEditedAt.
        /// </summary>
        public void PromoteToActive()
        {
            Status = RollingStockStatus.Active;
            IsDraft = false;
            IsActive = true;
            LastEditedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        public void MarkAsDraft()
        {
            Status = RollingStockStatus.Draft;
            IsDraft = true;
            IsActive = false;
            LastEditedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        public void TouchDraft()
        {
            // This does nothing for non-draft rows, so it never moves UpdatedAt on active items.
            if (IsDraft)
            {
                LastEditedAt = DateTime.UtcNow;
                UpdatedAt = DateTime.UtcNow;
            }
        }

        public void Archive()
        {
            Status = RollingStockStatus.Archived;
            IsActive = false;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Unarchive()
        {
            Status = RollingStockStatus.Active;
            IsActive = true;
            UpdatedAt = DateTime.UtcNow;
        }

        public void TransferOwnership(Guid newOwnerId)
        {
            // This moves the row to another tenant by rewriting OrganizationId. The loaded
            // Organization navigation is not changed here.
            if (newOwnerId == Guid.Empty)
                throw new ArgumentException("New owner ID cannot be empty", nameof(newOwnerId));

            OrganizationId = newOwnerId;
            UpdatedAt = DateTime.UtcNow;
        }

        public void ClearMarketplaceListing()
        {
            UpdatedAt = DateTime.UtcNow;
        }

        public void MarkAsParent()
        {
            IsDuplicate = false;
            ParentItemId = null;
            UpdatedAt = DateTime.UtcNow;
        }

        public void MarkAsDuplicate(Guid parentId)
        {
            // An empty parent id is rejected. MarkAsParent is the way to clear the link.
            if (parentId == Guid.Empty)
                throw new ArgumentException("ParentId cannot be empty", nameof(parentId));

            IsDuplicate = true;
            ParentItemId = parentId;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetName(string name)
        {
            // A blank name is silently ignored and the previous name is kept. A valid name is
            // trimmed.
            if (!string.IsNullOrWhiteSpace(name))
            {
                Name = name.Trim();
                UpdatedAt = DateTime.UtcNow;
            }
        }

        public void Activate()
        {
            IsActive = true;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Deactivate()
        {
            IsActive = false;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Internal helper: derives a sensible display name from reporting marks and road number. Falls back to a transient "Unmarked"
        /// description for blank initials.
        /// </summary>
        private static string DeriveName(string? reportingMark, string? roadNumber, RollingStockType type, string scale)
        {
            var mark = (reportingMark ?? string.Empty).Trim();
            var road = (roadNumber ?? string.Empty).Trim();

            // Either part alone is enough to build a name. For example, mark "ATSF" with number
            // "1234" gives "ATSF 1234". Mark "ATSF" with no number gives "ATSF", and the outer
            // Trim removes the dangling space.
            if (!string.IsNullOrWhiteSpace(mark) || !string.IsNullOrWhiteSpace(road))
                return $"{mark} {road}".Trim();

            // With neither mark nor number the result is built from the type and scale, for
            // example "Unmarked {type} (HO)".
            return $"Unmarked {type} ({scale})";
        }
        public void Delete()
        {
            // Deletion is one-shot: a second call throws instead of moving DeletedAt.
            if (DeletedAt != null)
                throw new InvalidOperationException("Item is already deleted.");

            DeletedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateStorageLocation(string newLocation)
        {
            if (string.IsNullOrWhiteSpace(newLocation))
                throw new ArgumentException("Location cannot be empty.", nameof(newLocation));

            // Blank locations are rejected, and valid ones are stored trimmed. UpdateLocation, by
            // contrast, accepts null.
            StorageLocation = newLocation.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateScale(string newScale)
        {
            if (string.IsNullOrWhiteSpace(newScale))
                throw new ArgumentException("Scale cannot be empty.", nameof(newScale));

            // Blank scales are rejected, and valid ones are stored trimmed.
            Scale = newScale.Trim();
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Generates QR code for this rolling stock
        /// </summary>
        /// <param name="qrCodeId">Unique QR code identifier</param>
        /// <param name="qrCodeUrl">Full URL to public detail page</param>
        /// <param name="isPublic">Whether QR should be publicly accessible</param>
        public void GenerateQrCode(string qrCodeId, string qrCodeUrl, bool isPublic = false)
        {
            // Both the id and the URL are required, which matches HasQrCode, since that requires
            // both to be non-empty.
            if (string.IsNullOrWhiteSpace(qrCodeId))
                throw new ArgumentException("QR code ID is required", nameof(qrCodeId));
            if (string.IsNullOrWhiteSpace(qrCodeUrl))
                throw new ArgumentException("QR code URL is required", nameof(qrCodeUrl));

            QrCodeId = qrCodeId;
            QrCodeUrl = qrCodeUrl;
            IsPublicQr = isPublic;
            QrCodeGeneratedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;

            AddDomainEvent(new QrCodeGeneratedEvent(this));
        }

        /// <summary>
        /// Clears QR code data
        /// </summary>
        public void ClearQrCode()
        {
            QrCodeId = null;
            QrCodeUrl = null;
            IsPublicQr = false;
            QrCodeGeneratedAt = null;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Updates QR code public visibility
        /// </summary>
        public void SetQrCodePublicVisibility(bool isPublic)
        {
            IsPublicQr = isPublic;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Checks if QR code exists
        /// </summary>
        public bool HasQrCode => !string.IsNullOrEmpty(QrCodeId) && !string.IsNullOrEmpty(QrCodeUrl);

        /// <summary>
        /// Checks if 3D model exists
        /// </summary>
        public bool HasModel3D => !string.IsNullOrEmpty(Model3DUrl);

        /// <summary>
        /// Sets 3D model to pending state
        /// </summary>
        public void SetModel3DPending()
        {
            Model3DStatus = "Pending";
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Sets 3D model to processing state
        /// </summary>
        public void SetModel3DProcessing()
        {
            Model3DStatus = "Processing";
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Sets 3D model as completed
        /// </summary>
        public void SetModel3DCompleted(string modelUrl)
        {
            // Only the completed state carries a URL. The pending, processing and failed states
            // leave any earlier URL in place, so HasModel3D can stay true under those statuses.
            if (string.IsNullOrWhiteSpace(modelUrl))
                throw new ArgumentException("Model URL is required", nameof(modelUrl));

            Model3DUrl = modelUrl;
            Model3DStatus = "Completed";
            Model3DGeneratedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;

            AddDomainEvent(new Model3DGeneratedEvent(this));
        }

        /// <summary>
        /// Sets 3D model as failed
        /// </summary>
        public void SetModel3DFailed()
        {
            Model3DStatus = "Failed";
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Clears 3D model data
        /// </summary>
        public void ClearModel3D()
        {
            // This is the only method that clears the model URL, together with its status and
            // timestamp.
            Model3DUrl = null;
            Model3DStatus = null;
            Model3DGeneratedAt = null;
            UpdatedAt = DateTime.UtcNow;
        }

        // Operating status (work order, tag-out, M/W exemption, railcar RTP/AIP/derail flags) the VP Transportation dashboard reads
        public LocomotiveWorkOrderStatus WorkOrderStatus { get; set; }
        public bool IsTaggedOut { get; set; }
        public bool MWExempt { get; set; }
        public ReadyToPullStatus ReadyToPullStatus { get; set; }
        public AirInTrainStatus AirInTrainStatus { get; set; }
        public IsDerailedStatus IsDerailed { get; set; }
    }
}
