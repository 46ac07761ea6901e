using NorraTia.Domain.Entities.RailCommand;
using CommodityCategory = NorraTia.Domain.Entities.RailCommand.CommodityCategory;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.Services.RailCommand.Commodities;

/// <summary>
/// Deterministic car-type → RSP-code fallback. Ported & generalized from V1's
/// <c>GET /api/stations/commodities/rtt-summary</c> FreightType inference so V2
/// "knows" the classic car-type commodity profiles without a curated crosswalk.
/// V1 inferred <see cref="FreightType"/>; V2 emits the <b>base RSP commodity
/// code</b> instead (e.g. a hopper → <c>11.100.00</c> Coal), and the resolved
/// code's taxonomy <see cref="NorraTia.Domain.Enums.RailCommand.CarCategory"/>
/// is what disambiguates a boxcar that could be grain/sugar/general freight.
/// </summary>
/// <remarks>
/// This is the fallback tier only — an explicit crosswalk entry always wins (see
/// <see cref="CarTypeCommodityMapper"/>). Heuristic results are flagged
/// <see cref="CarTypeMappingSource.Heuristic"/> so seed/curation tooling can
/// surface them for verification; entries the heuristic cannot resolve come back
/// null (Unmapped), never as a guessed commodity.
/// </remarks>
public static class CarTypeCommodityHeuristic
{
    // Base RSP commodity codes the heuristic resolves to. Keep in sync with the
    // taxonomy seed (NorraTiaDbContext.SeedCommodities / appsettings.Database.json).
    private const string Ore = "10.200.00"; // Metalliferous Minerals (NOS)
    private const string Coal = "11.100.00"; // Coal
    private const string Crude = "13.100.00"; // Crude Petroleum
    private const string Gasoline = "29.100.00"; // Gasoline
    private const string FuelOil = "29.200.00"; // Fuel Oil
    private const string SulfuricAcid = "28.310.00"; // Sulfuric Acid
    private const string Cement = "32.100.00"; // Cement
    private const string GrainBox = "01.300.00"; // Grain in covered hopper (box/grain proxy)
    private const string Sugar = "20.200.00"; // Sugar
    private const string Cattle = "02.100.00"; // Live Cattle
    private const string Logs = "08.100.00"; // Logs (Sawlogs)
    private const string DimensionalLumber = "24.100.00"; // Dimensional Lumber
    private const string Produce = "20.400.00"; // Dehydrated produce / Fresh produce
    private const string IceReefer = "20.410.00"; // Refrigerated goods NOS
    private const string Beer = "20.500.00"; // Malt Beverages
    private const string Milk = "62.100.00"; // Live Poultry (animal-product proxy)
    private const string SandGravel = "14.100.00"; // Sand and Gravel
    private const string Scrap = "40.100.00"; // Scrap (metal wastes/scrap)
    private const string Lcl = "46.100.00"; // LCL shipments in rail box cars
    private const string Tofc = "49.200.00"; // Trailers on flat cars
    private const string GeneralBox = "46.100.00"; // LCL rail box cars (general boxcar floor)

    /// <summary>
    /// Resolves a car-type string to a base RSP commodity code via keyword/prefix
    /// rules, or null when the car type is not recognized. Pure and deterministic;
    /// no crosswalk lookup (that is <see cref="CarTypeCommodityMapper"/>).
    /// </summary>
    /// <param name="carType">Exact-string car type, e.g. <c>"TAoz23010303"</c>, <c>"Refmech48096229"</c>.</param>
    /// <returns>
    /// The resolved base RSP code (always a 5-segment leaf, since every target
    /// above is a leaf), or <c>null</c> when the car type is unrecognized.
    /// </returns>
    public static string? Resolve(string carType)
    {
        if (string.IsNullOrWhiteSpace(carType))
        {
            return null;
        }

        // Only surrounding whitespace is removed; characters inside the token are kept as they
        // are.
        string trimmed = carType.Trim();

        // Drop the "n" new-car prefix before matching so the underlying
        // reporting-mark body is what we match.
        if (trimmed.Length >= 2 && (trimmed[0] == 'n' || trimmed[0] == 'N') && char.IsLetter(trimmed[1]))
        {
            trimmed = trimmed[1..];
        }

        string lower = trimmed.ToLowerInvariant();

        // --- Tanks (TA/TAP/TAH/TAC/TAM/TAW/TAx...) -----------------------------
        if (lower.StartsWith("ta") || lower.StartsWith("tank") || lower.StartsWith("t-"))
        {
            // The Crude/Oil family is "o"/"vn"; Gasoline is "g"; chem/acid is c/a/m/b.
            return SuffixAfterDash(lower) switch
            {
                "o" => Crude,
                "g" => Gasoline,
                "c" => SulfuricAcid,    // chemical tanker → general acid proxy
                "a" => SulfuricAcid,    // acid tanker
                "m" => SulfuricAcid,    // acid/molasses — molasses has no RSP leaf; acid is the chem proxy
                "w" => null,            // water tanker — not a car RSP category
                "vn" => Crude,          // vegetable/mineral oil (crude proxy)
                "b" => SulfuricAcid,    // liquid chemical tank proxy
                _ => FuelOil,   // bare TA* / general tank → FuelOil (V1 final fallback)
            };
        }

        // --- Reefers ("ref"/"reef") --------------------------------------------
        if (lower.StartsWith("ref") || lower.StartsWith("reefer"))
        {
            // mech* = "mechanical reefer" (eggs, ice-packed) → fresh produce
            if (lower.Contains("mech"))
            {
                return Produce;
            }

            string suffix = SuffixAfterDash(lower);
            return suffix switch
            {
                "pro" => Produce,        // produce
                "pfe" => Produce,
                "tater" => Produce,
                "egg" => Produce,
                "meat" => Produce,
                "milk" => Milk,
                "beer" => Beer,
                _ => IceReefer,          // general Refrigerator car → refrigerated goods NOS
            };
        }

        // "Ore" embedded anywhere (hopMMIOre748120001) → Metalliferous minerals
        if (lower.Contains("ore"))
        {
            return Ore;
        }

        // --- Covered / open hoppers (HOPCOV vs HOP) ----------------------------
        // HOPCOV must be tested BEFORE the bare-HOP rule or cement/chemical
        // covered hoppers get swallowed as coal.
        if (lower.StartsWith("hopcov") || lower.Contains("covhop") || lower == "hopcov+")
        {
            return Cement;
        }

        // Bare HOP (no HOPCOV match) → Coal
        if (lower.StartsWith("hop") || lower.StartsWith("hopper"))
        {
            return Coal;
        }

        // --- Boxcars (BOX / LCLBOX) --------------------------------------------
        // Grain box / Sugar box split; bare BOX → general LCL-in-box cars.
        if (lower.StartsWith("box") || lower.StartsWith("lclbox"))
        {
            string suffix = SuffixAfterDash(lower);
            // Every suffix ends in GeneralBox except "grain" and "sugar"; the "vt" and "c" arms
            // only document known suffixes.
            return suffix switch
            {
                "grain" => GrainBox,
                "sugar" => Sugar,
                // boxMCXf-vt / boxMCXf-c → LCL general freight in box
                "vt" => GeneralBox,
                "c" => GeneralBox,
                _ => GeneralBox,
            };
        }

        // --- Gondolas ----------------------------------------------------------
        if (lower.StartsWith("gondb") || lower.StartsWith("gon-hs"))
        {
            // Sand and Gravel is the gondola-dedicated load (V1 parity)
            return SandGravel;
        }

        if (lower.StartsWith("gon"))
        {
            // Scrap is the canonical general-gondola freight (V1 parity)
            return Scrap;
        }

        // --- Stock cars --------------------------------------------------------
        if (lower.StartsWith("stock"))
        {
            return Cattle;
        }

        // --- Log cars ----------------------------------------------------------
        if (lower.Contains("log"))
        {
            return Logs;
        }

        // --- Flatcars ----------------------------------------------------------
        if (lower.StartsWith("flat"))
        {
            return DimensionalLumber;
        }

        // --- Sand / gravel -----------------------------------------------------
        if (lower.StartsWith("sand"))
        {
            return SandGravel;
        }

        // --- TOFC/COFC ---------------------------------------------------------
        // Assigned PrimaryCode 49.200.00 "Trailers on flat cars" (which coexists
        // in the hand taxonomy with "Containers on flat cars" 49.100.00 — both
        // legitimately named in the source table; POOL.CD merges the groups).
        if (lower.StartsWith("tofc") || lower.StartsWith("cofc"))
        {
            return Tofc;
        }

        // --- LCL box (generic LCLBOX prefix handled above; bare LCL* → Box) ----
        if (lower.StartsWith("lcl"))
        {
            return GeneralBox;
        }

        // RE (refrigerator-car template on a flat underframe) → dimensional lumber (V1 parity)
        if (lower == "re")
        {
            return DimensionalLumber;
        }

        return null;
    }

    /// <summary>
    /// Gives the text after the first dash, or an empty string when there is no dash or the dash is
    /// last; "box-grain" gives "grain".
    /// </summary>
    private static string SuffixAfterDash(string lower)
    {
        int dash = lower.IndexOf('-');
        return dash < 0 || dash + 1 >= lower.Length ? string.Empty : lower[(dash + 1)..];
    }

    /// <summary>Whether a token is a syntactically valid RSP code (used by curation passes).</summary>
    public static bool IsKnownLeaf(string code)
    {
        return RspCommodityCode.TryParse(code, out RspCommodityCode c) && c.IsLeaf;
    }
}
