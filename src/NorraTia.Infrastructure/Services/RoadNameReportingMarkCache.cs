using System.Collections.Frozen;
using NorraTia.Application.Services;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Singleton cache for road name to reporting mark lookups.
/// Initialized once with known common names, eliminating repeated external data lookups.
/// Thread-safe and optimized for high-frequency lookups in RailCAR processing.
/// </summary>
public sealed class RoadNameReportingMarkCache : IRoadNameReportingMarkCache
{
    /// <summary>
    /// Read-only after the constructor, so lookups from many threads need no locking. Keys are
    /// matched with OrdinalIgnoreCase, so "union pacific" and "UNION PACIFIC" both give "UP".
    /// </summary>
    private readonly FrozenDictionary<string, string> _roadNameToReportingMark;
    
    /// <summary>
    /// Initializes the cache with common railroad name to reporting mark mappings.
    /// </summary>
    public RoadNameReportingMarkCache()
    {
        // Build dictionary with all known mappings (case-insensitive)
        var mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // ==================================================
            // AMERICAN CLASS I RAILROADS
            // ==================================================
            
            // BNSF (Burlington Northern Santa Fe)
            ["BNSF Railway"] = "BNSF",
            ["BNSF"] = "BNSF",
            
            // UP (Union Pacific)
            ["Union Pacific"] = "UP",
            ["Union Pacific Railroad"] = "UP",
            
            // CSX
            ["CSX Transportation"] = "CSX",
            ["CSX"] = "CSX",
            
            // NS (Norfolk Southern)
            ["Norfolk Southern"] = "NS",
            ["Norfolk Southern Railway"] = "NS",
            
            // KCS (Kansas City Southern)
            ["Kansas City Southern"] = "KCS",
            ["KCS"] = "KCS",
            
            // CP (Canadian Pacific)
            ["Canadian Pacific"] = "CP",
            ["Canadian Pacific Railway"] = "CP",
            
            // CN (Canadian National)
            ["Canadian National"] = "CN",
            ["Canadian National Railway"] = "CN",

            // ==================================================
            // DEFUNCT/HISTORICAL RAILROADS (Pre-1990)
            // ==================================================

            // Burlington Northern (BN)
            ["Burlington Northern"] = "BN",
            ["Burlington Northern Railroad"] = "BN",

            // Atchison, Topeka & Santa Fe (ATSF)
            ["Atchison, Topeka and Santa Fe"] = "ATSF",
            ["Santa Fe"] = "ATSF",
            ["ATSF"] = "ATSF",

            // Southern Pacific (SP)
            ["Southern Pacific"] = "SP",
            ["Southern Pacific Railroad"] = "SP",

            // Conrail (CR) - Consolidated Rail Corporation
            ["Conrail"] = "CR",
            ["Consolidated Rail Corporation"] = "CR",

            // Penn Central (PC) - Pennsylvania Railroad + New York Central
            ["Penn Central"] = "PC",
            ["Pennsylvania Railroad"] = "PRR",
            ["New York Central"] = "NYC",
            ["New York Central Railroad"] = "NYC",

            // Baltimore & Ohio (B&O)
            ["Baltimore & Ohio"] = "B&O",
            ["Baltimore and Ohio"] = "B&O",

            // Chesapeake & Ohio (C&O)
            ["Chesapeake & Ohio"] = "C&O",
            ["Chesapeake and Ohio"] = "C&O",

            // Seaboard Coast Line (SCL)
            ["Seaboard Coast Line"] = "SCL",
            ["Seaboard System"] = "SBD",

            // Missouri Pacific (MP)
            ["Missouri Pacific"] = "MP",
            ["Missouri Pacific Railroad"] = "MP",

            // Western Pacific (WP)
            ["Western Pacific"] = "WP",
            ["Western Pacific Railroad"] = "WP",

            // Denver & Rio Grande Western (DRGW)
            ["Denver & Rio Grande Western"] = "DRGW",
            ["Rio Grande"] = "DRGW",

            // Chicago & North Western (CNW)
            ["Chicago & North Western"] = "CNW",
            ["Chicago and North Western"] = "CNW",

            // Milwaukee Road (MILW)
            ["Milwaukee Road"] = "MILW",
            ["Chicago, Milwaukee, St. Paul and Pacific"] = "MILW",

            // Rock Island (RI)
            ["Chicago, Rock Island and Pacific"] = "RI",
            ["Rock Island"] = "RI",

            // Great Northern (GN)
            ["Great Northern"] = "GN",
            ["Great Northern Railway"] = "GN",

            // Northern Pacific (NP)
            ["Northern Pacific"] = "NP",
            ["Northern Pacific Railway"] = "NP",

            // Chicago, Burlington & Quincy (CB&Q)
            ["Chicago, Burlington & Quincy"] = "CB&Q",
            ["Burlington Route"] = "CB&Q",

            // Spokane, Portland & Seattle (SP&S)
            ["Spokane, Portland & Seattle"] = "SP&S",

            // Illinois Central (IC)
            ["Illinois Central"] = "IC",
            ["Illinois Central Railroad"] = "IC",

            // Gulf, Mobile & Ohio (GM&O)
            ["Gulf, Mobile & Ohio"] = "GM&O",

            // St. Louis-San Francisco (SLSF) - "Frisco"
            ["Frisco"] = "SLSF",
            ["St. Louis-San Francisco"] = "SLSF",

            // Erie (ERIE)
            ["Erie Railroad"] = "ERIE",

            // Delaware, Lackawanna & Western (DL&W)
            ["Delaware, Lackawanna & Western"] = "DL&W",
            ["Erie Lackawanna"] = "EL",

            // Lehigh Valley (LV)
            ["Lehigh Valley"] = "LV",
            ["Lehigh Valley Railroad"] = "LV",

            // Reading (RDG)
            ["Reading Railroad"] = "RDG",
            ["Reading Company"] = "RDG",

            // Boston & Maine (B&M)
            ["Boston & Maine"] = "B&M",
            ["Boston and Maine"] = "B&M",
            ["Maine Central"] = "MEC",

            // New York, New Haven & Hartford (NH) - "New Haven"
            ["New York, New Haven & Hartford"] = "NH",
            ["New Haven"] = "NH",

            // Central of Georgia (CG)
            ["Central of Georgia"] = "CG",

            // Louisville & Nashville (L&N)
            ["Louisville & Nashville"] = "L&N",
            ["Louisville and Nashville"] = "L&N",

            // Atlantic Coast Line (ACL)
            ["Atlantic Coast Line"] = "ACL",

            // Florida East Coast (FEC)
            ["Florida East Coast"] = "FEC",
            ["Florida East Coast Railway"] = "FEC",

            // Duluth, Missabe & Iron Range (DMIR)
            ["Duluth, Missabe & Iron Range"] = "DMIR",

            // Bessemer & Lake Erie (BLE)
            ["Bessemer & Lake Erie"] = "BLE",

            // Wheeling & Lake Erie (WLE)
            ["Wheeling & Lake Erie"] = "WLE",
            ["Wheeling and Lake Erie"] = "WLE",

            // Pan Am Railways (PAR) / Guilford Rail System (GRS)
            ["Pan Am Railways"] = "PAR",
            ["Guilford Rail System"] = "GRS",

            // Alaska Railroad (ARR)
            ["Alaska Railroad"] = "ARR",

            // Montana Rail Link (MRL)
            ["Montana Rail Link"] = "MRL",

            // Wisconsin Central (WC)
            ["Wisconsin Central"] = "WC",

            // Wisconsin & Southern (WSOR)
            ["Wisconsin & Southern"] = "WSOR",

            // Indiana Harbor Belt (IHB)
            ["Indiana Harbor Belt"] = "IHB",

            // Belt Railway of Chicago (BRC)
            ["Belt Railway of Chicago"] = "BRC",

            // Terminal Railroad Association of St. Louis (TRRA)
            ["Terminal Railroad Association of St. Louis"] = "TRRA",

            // Elgin, Joliet & Eastern (EJE)
            ["Elgin, Joliet & Eastern"] = "EJE",

            // South Buffalo Railway (SB)
            ["South Buffalo Railway"] = "SB",

            // ==================================================
            // AMTRAK AND COMMUTER RAIL
            // ==================================================

            // Amtrak (AMTK)
            ["Amtrak"] = "AMTK",
            ["National Railroad Passenger Corporation"] = "AMTK",

            // VIA Rail Canada (VIA)
            ["Via Rail"] = "VIA",
            ["Via Rail Canada"] = "VIA",

            // Regional/Commuter Rail
            ["Metra"] = "METX",
            ["Long Island Rail Road"] = "LIRR",
            ["Metro-North"] = "MNCW",
            ["Metro-North Railroad"] = "MNCW",
            ["New Jersey Transit"] = "NJTR",
            ["MARC"] = "MARC",
            ["Caltrain"] = "JPBX",
            ["Metrolink"] = "SCAX",

            // ==================================================
            // CANADIAN RAILWAYS
            // ==================================================

            // Canadian Pacific Kansas City (CPKC)
            ["Canadian Pacific Kansas City"] = "CPKC",
            ["CPKC"] = "CPKC",

            // British Columbia Railway (BCOL) - acquired by CN
            ["British Columbia Railway"] = "BCOL",
            ["BC Rail"] = "BCOL",

            // Ontario Northland (ONT)
            ["Ontario Northland"] = "ONT",

            // Algoma Central (AC)
            ["Algoma Central"] = "AC",

            // ==================================================
            // MEXICAN RAILWAYS
            // ==================================================

            // Ferromex
            ["Ferromex"] = "FXE",

            // KCS de México
            ["Kansas City Southern de México"] = "KCSM",

            // Ferrosur
            ["Ferrosur"] = "FSUR",

            // ==================================================
            // UK AND EUROPEAN RAILROADS
            // ==================================================

            // UK Railways (Pre-1947 and post-1948 nationalization)
            ["British Rail"] = "BR",
            ["Great Western Railway"] = "GWR",
            ["London & North Eastern Railway"] = "LNER",
            ["London Midland & Scottish"] = "LMS",
            ["Southern Railway"] = "SR",

            // UK Train Operating Companies
            ["Virgin Trains"] = "VT",
            ["Avanti West Coast"] = "AWC",
            ["CrossCountry"] = "XC",
            ["East Midlands Railway"] = "EMR",
            ["Great Western Railway (Modern)"] = "GWR",
            ["Northern Rail"] = "NT",
            ["ScotRail"] = "SR",
            ["Southeastern"] = "SE",
            ["Southern"] = "SN",
            ["South Western Railway"] = "SWR",
            ["TransPennine Express"] = "TP",

            // European Railways
            ["Deutsche Bahn"] = "DB",
            ["DB"] = "DB",
            ["SNCF"] = "SNCF",
            ["Société Nationale des Chemins de fer Français"] = "SNCF",
            ["RENFE"] = "RENFE",
            ["Red Nacional de los Ferrocarriles Españoles"] = "RENFE",
            ["Trenitalia"] = "FS",
            ["Ferrovie dello Stato"] = "FS",
            ["Nederlandse Spoorwegen"] = "NS",
            ["NS"] = "NS",
            ["SBB"] = "SBB",
            ["Schweizerische Bundesbahnen"] = "SBB",
            ["CFF"] = "SBB",
            ["ÖBB"] = "ÖBB",
            ["Österreichische Bundesbahnen"] = "ÖBB",
            ["PKP"] = "PKP",
            ["Polskie Koleje Państwowe"] = "PKP",
            ["ČD"] = "CD",
            ["České dráhy"] = "CD",
            ["MÁV"] = "MAV",
            ["Magyar Államvasutak"] = "MAV",

            // ==================================================
            // JAPANESE RAILWAYS
            // ==================================================

            // JR Group
            ["JR East"] = "JRE",
            ["JR Central"] = "JRC",
            ["JR West"] = "JRW",
            ["JR Kyushu"] = "JRK",
            ["JR Hokkaido"] = "JRH",
            ["JR Shikoku"] = "JRS",
            ["JR Freight"] = "JRF",

            // ==================================================
            // AUSTRALIAN RAILWAYS
            // ==================================================

            ["Pacific National"] = "PN",
            ["Aurizon"] = "ARZ",
            ["SCT Logistics"] = "SCT",
            ["Genesee & Wyoming Australia"] = "GWA",

            // ==================================================
            // MINING/INDUSTRIAL RAILWAYS (Notable Examples)
            // ==================================================

            ["United States Steel"] = "USS",
            ["Kennecott Copper"] = "KENN",
            ["Potash Corporation"] = "PCS",
        };
        
        // Build frozen dictionary for optimal lookup performance
        _roadNameToReportingMark = FrozenDictionary.ToFrozenDictionary(mappings, StringComparer.OrdinalIgnoreCase);
    }
    
    /// <summary>
    /// Attempts to get the reporting mark for a road name.
    /// </summary>
    /// <param name="roadName">The road name to lookup</param>
    /// <param name="reportingMark">The AAR reporting mark if found</param>
    /// <returns>True if reporting mark found, false otherwise</returns>
    public bool TryGetReportingMark(string roadName, out string reportingMark)
    {
        // Null, empty and whitespace-only names never reach the dictionary; they report not-found
        // with an empty mark instead of throwing.
        if (string.IsNullOrWhiteSpace(roadName))
        {
            // Callers get an empty string rather than null on a miss, so the out value is always
            // non-null.
            reportingMark = string.Empty;
            return false;
        }
        
        // Try direct lookup first
        if (_roadNameToReportingMark.TryGetValue(roadName, out reportingMark!))
            return true;
        
        // Try removing common suffixes and lookup again
        var trimmed = roadName.Trim();
        // Only one suffix is stripped per lookup, tried in this order. "Union Pacific Railroad
        // Company" loses " Company" to give "Union Pacific Railroad", which is a key and resolves
        // to "UP"; had it not been, no second suffix would be removed and the lookup would fail.
        // " Corp" is tested before " Corporation", but the two never both match, because a name
        // ending in "Corporation" ends in "ation", not " Corp". Order matters only when a stripped
        // name is itself a key.
        foreach (var suffix in new[] { " Railroad", " Railway", " Company", " Corp", " Corporation", " Inc" })
        {
            // The leading space keeps a suffix from matching inside a word: "Southern Railway"
            // strips to "Southern" ("SN"), but a name merely ending in "railway" with no space is
            // left alone.
            if (trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                // The range drops exactly the suffix length from the end, and the second Trim
                // removes any spaces that were in front of the suffix. Example: "Alaska  Railroad"
                // gives "Alaska " and then "Alaska"; "Alaska" is not a key, so this name is still
                // a miss.
                var withoutSuffix = trimmed[..^suffix.Length].Trim();
                // The direct lookup used the untrimmed name, so a name with padding but no suffix,
                // such as " Amtrak ", is found neither there nor here.
                if (_roadNameToReportingMark.TryGetValue(withoutSuffix, out reportingMark!))
                    return true;
            }
        }
        
        // Any earlier TryGetValue miss left the out value at its default; it is reset here so a
        // miss always yields an empty string.
        reportingMark = string.Empty;
        return false;
    }
    
    /// <summary>
    /// Gets the reporting mark for a road name, or null if not found.
    /// </summary>
    public string? GetReportingMark(string roadName)
    {
        // Turns the empty-string miss into null, so callers of this method can tell not-found
        // apart from a found mark.
        return TryGetReportingMark(roadName, out var mark) ? mark : null;
    }
    
    /// <summary>
    /// Checks if a road name has a known reporting mark.
    /// </summary>
    public bool HasReportingMark(string roadName)
    {
        // Runs the same lookup, including the suffix stripping, so it agrees with
        // TryGetReportingMark for every input.
        return TryGetReportingMark(roadName, out _);
    }
}
