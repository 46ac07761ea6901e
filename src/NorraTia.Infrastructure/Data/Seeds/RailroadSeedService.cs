/*
 * Adds the built-in North American railroad catalog to the Railroads set without touching rows
 * that are already there. One query loads the reporting marks already stored. Each catalog entry
 * whose mark is in that set is skipped, and every other entry is staged as a new Railroad whose
 * sort order continues from the count of stored marks. Changes are saved in one call, and only if
 * something was staged. The method returns the number of added rows, so a repeat run after a
 * successful one returns zero once the whole catalog is present.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Seeds;

/// <summary>
/// Depends only on IApplicationDbContext, and keeps no state between calls beyond the injected
/// context and logger.
/// </summary>
public class RailroadSeedService : IRailroadSeedService
{
    /// <summary>
    /// Reading the stored marks, staging new rows and saving all go through this one context, so
    /// the staged entities and the save share its change tracker.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<RailroadSeedService> _logger;

    public RailroadSeedService(IApplicationDbContext context, ILogger<RailroadSeedService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Returns how many railroads were inserted, and zero means every catalog mark was already
    /// stored. The token is passed to the mark query, to each AddAsync call and to
    /// SaveChangesAsync, and rows are only written by that final save call.
    /// </summary>
    public async Task<int> SeedAsync(CancellationToken cancellationToken = default)
    {
        // Build a reporting-mark index of existing records (avoids heavy entity materialisation).
        var existingMarks = await _context.Railroads
            .Where(r => r.ReportingMark != null)
            .Select(r => r.ReportingMark!)
            .ToHashSetAsync(cancellationToken);

        // The catalog is built as a fresh list on each call, and its Count feeds the skipped
        // figure in the log. Because only marks are compared, a new entry added to the catalog is
        // inserted into databases that already hold the rest. Changing the name or flags of an
        // existing entry has no effect on databases that already store that mark.
        var railroads = GetRailroadSeedData();
        // Counts only the rows staged in this call. It decides whether to save, and it is the
        // value returned.
        int added = 0;
        // The sort order for new rows starts at the number of distinct non-null marks stored, so
        // rows without a mark, or two rows sharing a mark, do not raise it. It grows by one per
        // added row, and skipped entries take no number. Example: with 10 distinct marks stored
        // and the first three catalog entries among them, the fourth entry gets SortOrder 10 and
        // the next new entry gets 11.
        int sortOrder = existingMarks.Count;

        // The tuple is taken apart by position, so every catalog row must list mark, name, type,
        // region, era and active flag in exactly that order. If two strings are swapped, the code
        // still compiles and stores them in the wrong columns.
        foreach (var (mark, name, type, region, era, isActive) in railroads)
        {
            // The lookup uses the hash set's default string comparer, which is ordinal and
            // case-sensitive. A stored "bnsf" therefore does not match the catalog's "BNSF", and
            // that entry would be added.
            if (existingMarks.Contains(mark)) continue; // preserves user customisations

            // AddAsync only stages the entity in the change tracker, and nothing is written until
            // the save below. The postfix increment assigns the current sortOrder and then
            // advances it. CreatedAt is read separately for each row, so rows from one run can
            // carry slightly different UTC timestamps.
            await _context.Railroads.AddAsync(new Railroad
            {
                Name = name,
                ReportingMark = mark,
                Type = type,
                Region = region,
                Era = era,
                IsActive = isActive,
                SortOrder = sortOrder++,
                CreatedAt = DateTime.UtcNow
            }, cancellationToken);

            // Raised only for staged rows, so added never exceeds the catalog count and
            // railroads.Count - added gives the skipped total.
            added++;
        }

        // When nothing was staged, no save is issued and the other message reports the whole
        // catalog as present.
        if (added > 0)
        {
            // All staged railroads are written by this one call. If it throws, the exception
            // propagates, no count is returned and the success message is not logged.
            await _context.SaveChangesAsync(cancellationToken);
            // Skipped is the catalog size minus the rows added. Example: for a 100-entry catalog
            // with 7 added, it logs 7 new and 93 already existed.
            _logger.LogInformation("Seeded {Count} new railroads ({Skipped} already existed)", added, railroads.Count - added);
        }
        else
        {
            // Reached only when every catalog mark matched a stored mark, and the stored rows are
            // left exactly as they were.
            _logger.LogInformation("All {Count} railroads already exist, nothing to seed", railroads.Count);
        }

        // Callers get only the inserted count, not which marks were added.
        return added;
    }

    /// <summary>
    /// Returns (ReportingMark, Name, Type, Region, Era, IsActive) tuples for the standard
    /// North American railroad catalog: Class I, regional, passenger/commuter, shortline,
    /// heritage, historical, leasing and private-car marks.
    /// </summary>
    private static List<(string, string, string, string, string, bool)> GetRailroadSeedData()
    {
        // Entries are unnamed positional tuples grouped under comment headings. Type, region and
        // era are free-text strings, and era mixes plain labels such as Modern with labels that
        // carry a year span. Marks can contain characters such as '&'. IsActive is false for every
        // entry whose era has a year span, and also for some entries marked Modern or Historical.
        // An entry's SortOrder follows its place among the entries added in that call, not its
        // place in this list.
        return new List<(string, string, string, string, string, bool)>
        {
            // ── Class I Railroads ────────────────────────────────────────────
            ("BNSF", "BNSF Railway", "Class I", "Western US", "Modern", true),
            ("UP", "Union Pacific Railroad", "Class I", "Western US", "Modern", true),
            ("CSX", "CSX Transportation", "Class I", "Eastern US", "Modern", true),
            ("NS", "Norfolk Southern Railway", "Class I", "Eastern US", "Modern", true),
            ("CPKC", "Canadian Pacific Kansas City", "Class I", "US/Canada/Mexico", "Modern", true),
            ("CN", "Canadian National Railway", "Class I", "US/Canada", "Modern", true),
            ("KCS", "Kansas City Southern", "Class I", "Central US/Mexico", "Modern", true),

            // ── North American Regional Railroads ────────────────────────────
            ("FEC", "Florida East Coast Railway", "Regional", "Southeast US", "Modern", true),
            ("PAR", "Pan Am Railways", "Regional", "New England", "Modern", false),
            ("MRL", "Montana Rail Link", "Regional", "Northwest US", "Modern", false),
            ("WSOR", "Wisconsin & Southern Railroad", "Regional", "Midwest US", "Modern", true),
            ("IHB", "Indiana Harbor Belt Railroad", "Regional", "Midwest US", "Modern", true),
            ("BRC", "Belt Railway of Chicago", "Regional", "Midwest US", "Modern", true),
            ("TRRA", "Terminal Railroad Association of St. Louis", "Regional", "Midwest US", "Modern", true),
            ("WLE", "Wheeling & Lake Erie Railway", "Regional", "Midwest US", "Modern", true),
            ("BLE", "Bessemer & Lake Erie Railroad", "Regional", "Northeast US", "Modern", true),
            ("DMIR", "Duluth, Missabe & Iron Range Railway", "Regional", "Midwest US", "Historical", false),
            ("ARR", "Alaska Railroad", "Regional", "Alaska", "Modern", true),
            ("ONT", "Ontario Northland Railway", "Regional", "Ontario, Canada", "Modern", true),

            // ── Passenger/Commuter ───────────────────────────────────────────
            ("AMTK", "Amtrak", "Passenger", "National", "Modern", true),
            ("VIA", "Via Rail Canada", "Passenger", "Canada", "Modern", true),
            ("METX", "Metra", "Commuter", "Chicago", "Modern", true),
            ("LIRR", "Long Island Rail Road", "Commuter", "New York", "Modern", true),
            ("MNCW", "Metro-North Railroad", "Commuter", "New York", "Modern", true),
            ("NJTR", "New Jersey Transit", "Commuter", "New Jersey", "Modern", true),
            ("JPBX", "Caltrain", "Commuter", "California", "Modern", true),
            ("SCAX", "Metrolink", "Commuter", "California", "Modern", true),

            // ── Short Line/Holding Companies ─────────────────────────────────
            ("GWR", "Genesee & Wyoming Inc.", "Regional", "National", "Modern", true),

            // ── Historical/Defunct Class I ───────────────────────────────────
            ("BN", "Burlington Northern Railroad", "Class I", "Western US", "Transition (1970-1996)", false),
            ("ATSF", "Atchison, Topeka and Santa Fe Railway", "Class I", "Western US", "Steam/Diesel (1859-1996)", false),
            ("SP", "Southern Pacific Railroad", "Class I", "Western US", "Steam/Diesel (1865-1996)", false),
            ("CR", "Conrail", "Class I", "Eastern US", "Transition (1976-1999)", false),
            ("PC", "Penn Central", "Class I", "Eastern US", "Transition (1968-1976)", false),
            ("PRR", "Pennsylvania Railroad", "Class I", "Eastern US", "Steam/Diesel (1846-1968)", false),
            ("NYC", "New York Central Railroad", "Class I", "Eastern US", "Steam/Diesel (1853-1968)", false),
            ("B&O", "Baltimore & Ohio Railroad", "Class I", "Eastern US", "Steam/Diesel (1827-1987)", false),
            ("C&O", "Chesapeake & Ohio Railway", "Class I", "Eastern US", "Steam/Diesel (1869-1987)", false),
            ("SCL", "Seaboard Coast Line Railroad", "Class I", "Southeast US", "Transition (1967-1983)", false),
            ("MP", "Missouri Pacific Railroad", "Class I", "Central US", "Steam/Diesel (1851-1997)", false),
            ("WP", "Western Pacific Railroad", "Class I", "Western US", "Steam/Diesel (1903-1983)", false),
            ("DRGW", "Denver & Rio Grande Western Railroad", "Class I", "Western US", "Steam/Diesel (1870-1996)", false),
            ("CNW", "Chicago & North Western Railway", "Class I", "Midwest US", "Steam/Diesel (1859-1995)", false),
            ("MILW", "Milwaukee Road", "Class I", "Midwest/Northwest US", "Steam/Diesel (1847-1986)", false),
            ("RI", "Chicago, Rock Island and Pacific Railroad", "Class I", "Central US", "Steam/Diesel (1852-1980)", false),
            ("GN", "Great Northern Railway", "Class I", "Northwest US", "Steam/Diesel (1889-1970)", false),
            ("NP", "Northern Pacific Railway", "Class I", "Northwest US", "Steam/Diesel (1864-1970)", false),
            ("CB&Q", "Chicago, Burlington and Quincy Railroad", "Class I", "Midwest US", "Steam/Diesel (1855-1970)", false),
            ("SP&S", "Spokane, Portland and Seattle Railway", "Class I", "Northwest US", "Steam/Diesel (1905-1970)", false),
            ("IC", "Illinois Central Railroad", "Class I", "Central US", "Steam/Diesel (1851-1998)", false),
            ("GM&O", "Gulf, Mobile & Ohio Railroad", "Class I", "Southeast/Central US", "Steam/Diesel (1940-1972)", false),
            ("SLSF", "St. Louis-San Francisco Railway (Frisco)", "Class I", "Central US", "Steam/Diesel (1876-1980)", false),
            ("ERIE", "Erie Railroad", "Class I", "Eastern US", "Steam/Diesel (1851-1960)", false),
            ("DL&W", "Delaware, Lackawanna & Western Railroad", "Class I", "Eastern US", "Steam/Diesel (1853-1960)", false),
            ("EL", "Erie Lackawanna Railway", "Class I", "Eastern US", "Transition (1960-1976)", false),
            ("LV", "Lehigh Valley Railroad", "Class I", "Eastern US", "Steam/Diesel (1846-1976)", false),
            ("RDG", "Reading Company", "Class I", "Eastern US", "Steam/Diesel (1833-1976)", false),
            ("B&M", "Boston & Maine Railroad", "Class I", "New England", "Steam/Diesel (1835-1983)", false),
            ("MEC", "Maine Central Railroad", "Regional", "New England", "Steam/Diesel (1862-1981)", false),
            ("NH", "New York, New Haven and Hartford Railroad", "Class I", "New England", "Steam/Diesel (1872-1969)", false),
            ("CG", "Central of Georgia Railway", "Regional", "Southeast US", "Steam/Diesel (1833-1983)", false),
            ("L&N", "Louisville & Nashville Railroad", "Class I", "Southeast US", "Steam/Diesel (1850-1982)", false),
            ("ACL", "Atlantic Coast Line Railroad", "Class I", "Southeast US", "Steam/Diesel (1900-1967)", false),
            ("SBD", "Seaboard System Railroad", "Class I", "Southeast US", "Transition (1983-1986)", false),
            ("SAL", "Seaboard Air Line Railroad", "Class I", "Southeast US", "Steam/Diesel (1900-1967)", false),
            ("SOU", "Southern Railway", "Class I", "Southeast US", "Steam/Diesel (1894-1982)", false),
            ("NW", "Norfolk & Western Railway", "Class I", "Eastern US", "Steam/Diesel (1881-1982)", false),
            ("WM", "Western Maryland Railway", "Regional", "Eastern US", "Steam/Diesel (1852-1983)", false),

            // ── Shortline Railroads ──────────────────────────────────────────
            ("EJE", "Elgin, Joliet & Eastern Railway", "Shortline", "Midwest US", "Modern", false),
            ("SB", "South Buffalo Railway", "Shortline", "New York", "Modern", true),
            ("BPRR", "Buffalo & Pittsburgh Railroad", "Shortline", "Eastern US", "Modern", true),
            ("WC", "Wisconsin Central Ltd.", "Regional", "Midwest US", "Modern", false),
            ("SOO", "Soo Line Railroad", "Regional", "Midwest US", "Modern", true),
            ("DT&I", "Detroit, Toledo & Ironton Railroad", "Shortline", "Midwest US", "Historical", false),
            ("TP&W", "Toledo, Peoria & Western Railway", "Shortline", "Midwest US", "Modern", true),
            ("GNWR", "Greenville & Western Railway", "Shortline", "Southeast US", "Modern", true),
            ("KO", "Kansas & Oklahoma Railroad", "Shortline", "Central US", "Modern", true),
            ("KYLE", "Kyle Railroad", "Shortline", "Central US", "Modern", true),
            ("NRHS", "National Railway Historical Society", "Heritage", "National", "Modern", true),
            ("ET", "East Tennessee Railway", "Shortline", "Southeast US", "Modern", true),
            ("GNBC", "Grainbelt Corporation", "Shortline", "Midwest US", "Modern", true),
            ("DGNO", "Dallas, Garland & Northeastern Railroad", "Shortline", "Texas", "Modern", true),
            ("FWWR", "Fort Worth & Western Railroad", "Shortline", "Texas", "Modern", true),
            ("TCWR", "Twin Cities & Western Railroad", "Shortline", "Midwest US", "Modern", true),
            ("PW", "Providence & Worcester Railroad", "Shortline", "New England", "Modern", true),
            ("NECR", "New England Central Railroad", "Shortline", "New England", "Modern", true),

            // ── Heritage/Tourist Railroads ───────────────────────────────────
            ("ST", "Strasburg Rail Road", "Heritage", "Pennsylvania", "Historical", true),
            ("CSRR", "Cass Scenic Railroad", "Heritage", "West Virginia", "Historical", true),
            ("DL", "Delaware-Lackawanna Railroad", "Heritage", "Pennsylvania", "Modern", true),
            ("RVRR", "Roaring Camp & Big Trees", "Heritage", "California", "Historical", true),
            ("DURX", "Durango & Silverton Narrow Gauge Railroad", "Heritage", "Colorado", "Historical", true),
            ("CTRR", "Cumbres & Toltec Scenic Railroad", "Heritage", "Colorado/New Mexico", "Historical", true),
            ("GCRR", "Grand Canyon Railway", "Heritage", "Arizona", "Modern", true),
            ("NCRY", "Niles Canyon Railway", "Heritage", "California", "Historical", true),

            // ── Industrial/Switching Railroads ───────────────────────────────
            ("MIDL", "Midland Railway", "Shortline", "Central US", "Modern", true),
            ("NYSW", "New York, Susquehanna & Western Railway", "Shortline", "Eastern US", "Modern", true),
            ("RCPE", "Rapid City, Pierre & Eastern Railroad", "Regional", "Central US", "Modern", true),

            // ── Private Car Leasing Companies ────────────────────────────────
            ("CEFX", "CIT Group/Capital Finance", "Leasing", "National", "Modern", true),
            ("GATX", "GATX Corporation", "Leasing", "National", "Modern", true),
            ("TTX", "TTX Company", "Leasing/Intermodal", "National", "Modern", true),
            ("UTLX", "Union Tank Car Company", "Leasing", "National", "Modern", true),

            // ── Mexico Railroads ─────────────────────────────────────────────
            ("FXE", "Ferromex", "Class I", "Mexico", "Modern", true),
            ("KCSM", "Kansas City Southern de México", "Class I", "Mexico", "Modern", true),
            ("FSUR", "Ferrosur", "Regional", "Mexico", "Modern", true),

            // ── Canadian Regional Railroads ──────────────────────────────────
            ("CP", "Canadian Pacific Railway", "Class I", "Canada", "Steam/Diesel (1881-2023)", false),
            ("BCOL", "British Columbia Railway", "Regional", "British Columbia", "Modern", false),
            ("AC", "Algoma Central Railway", "Regional", "Ontario", "Modern", false),

            // ── Equipment Providers/Shippers ─────────────────────────────────
            ("NAHX", "North American Tank Car", "Private", "National", "Modern", true),
            ("TILX", "Trinity Industries Leasing", "Leasing", "National", "Modern", true),
            ("DTTX", "TTX Company (Double-Stack)", "Leasing/Intermodal", "National", "Modern", true),
        };
    }
}
