/*
 * Imports signal system definitions from XML, seeds a fixed set of built-in systems, lists stored
 * systems, and copies a system's ordered aspect names onto the signal masts of one layout. An
 * import reads one aspects document and then any number of appearance documents. Both import and
 * seeding refuse a name already held by a non-deleted system, build a definition whose aspects are
 * numbered by a running sort order, add it to the context and save once. Each public method
 * catches any exception, logs it and returns a failure Result instead of throwing. Only
 * ApplyToLayoutAsync reads the current tenant, and it uses it to restrict which masts it updates.
 */
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.PanelPro;

namespace NorraTia.Infrastructure.Services.PanelPro;

public class SignalSystemImportService : ISignalSystemImportService
{
    /// <summary>
    /// The database context serves both the queries and the change tracking, and each operation
    /// saves through it at most once.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Read only by ApplyToLayoutAsync, to limit mast updates to the current organization.
    /// </summary>
    private readonly ITenantService _tenantService;
    private readonly ILogger<SignalSystemImportService> _logger;

    public SignalSystemImportService(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<SignalSystemImportService> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// The aspects stream is read completely before any appearance stream. An appearance can attach
    /// only to an aspect parsed from that first document. The streams are read but not disposed
    /// here, so the caller keeps ownership of them.
    /// </summary>
    public async Task<Result<SignalSystemDefinition>> ImportFromJmriXmlAsync(
        Stream aspectsXml,
        IEnumerable<Stream> appearanceXmls,
        CancellationToken ct = default)
    {
        try
        {
            // Parse signal system definition
            XDocument aspectsDoc = await XDocument.LoadAsync(aspectsXml, LoadOptions.None, ct);
            XElement? root = aspectsDoc.Root;
            
            if (root == null)
            {
                return Result<SignalSystemDefinition>.Failure("Invalid aspects XML: no root element");
            }

            // A <name> child element wins over a name attribute on the root. For example, a root
            // carrying name="X" and no <name> child yields "X".
            string? systemName = root.Element("name")?.Value ?? root.Attribute("name")?.Value;
            if (string.IsNullOrWhiteSpace(systemName))
            {
                return Result<SignalSystemDefinition>.Failure("Signal system name not found in aspects XML");
            }

            // Check for duplicate system name
            bool exists = await _context.SignalSystemDefinitions
                .AnyAsync(s => s.Name == systemName && s.DeletedAt == null, ct);
            
            // The query compares names with exact equality and ignores soft-deleted systems, so a
            // deleted system's name can be imported again.
            if (exists)
            {
                return Result<SignalSystemDefinition>.Failure($"Signal system '{systemName}' already exists");
            }

            // Extract metadata
            string? copyright = root.Element("copyright")?.Value;
            string? country = root.Element("country")?.Value;
            // If the date element is missing or does not parse as a whole integer, TryParse leaves
            // year at 0. For example, "1998" gives 1998, but "2008-01-01" or a missing element
            // gives 0.
            int.TryParse(root.Element("date")?.Value, out int year);

            // Create signal system
            SignalSystemDefinition system = SignalSystemDefinition.Create(
                systemName,
                copyright,
                country,
                year,
                isBuiltIn: false);

            // Parse aspects
            List<XElement> aspectElements = root.Elements("aspect").ToList();
            // The counter advances only for aspects that are kept. Unnamed aspects therefore leave
            // no gaps, and the first kept aspect gets SortOrder 0.
            int sortOrder = 0;
            
            foreach (XElement aspectElement in aspectElements)
            {
                string? aspectName = aspectElement.Element("name")?.Value;
                // Aspects with a missing or blank name are skipped silently. Repeated names are
                // not rejected, so each copy is added.
                if (string.IsNullOrWhiteSpace(aspectName)) continue;

                string? indication = aspectElement.Element("indication")?.Value;
                string? speedValue = aspectElement.Element("speed")?.Value;
                
                // Speed keywords and plain integers both map to a number, and an unreadable value
                // becomes 0 (see ParseSpeed).
                int speedMph = ParseSpeed(speedValue);

                SignalAspectDefinition aspect = SignalAspectDefinition.Create(
                    system.Id,
                    aspectName,
                    indication,
                    speedMph,
                    sortOrder++);

                system.Aspects.Add(aspect);
            }

            // Parse appearance maps
            foreach (Stream appearanceStream in appearanceXmls)
            {
                // Each appearance document is loaded in turn. A malformed one throws, which lands
                // in the catch and abandons the whole import before anything is added to the
                // context.
                XDocument appearanceDoc = await XDocument.LoadAsync(appearanceStream, LoadOptions.None, ct);
                XElement? appearanceRoot = appearanceDoc.Root;
                
                // A document without a root element is skipped rather than failing the import.
                if (appearanceRoot == null) continue;

                // The signal type comes from a child element first, then from an attribute, and
                // falls back to "Unknown" when neither is present.
                string signalType = appearanceRoot.Element("signaltype")?.Value 
                    ?? appearanceRoot.Attribute("signaltype")?.Value 
                    ?? "Unknown";

                foreach (XElement appearance in appearanceRoot.Elements("appearance").ToList())
                {
                    string? aspectName = appearance.Element("aspectname")?.Value;
                    if (string.IsNullOrWhiteSpace(aspectName)) continue;

                    // The match is by exact, case-sensitive name against the aspects parsed above.
                    // If names repeat, the first one wins. Appearances naming an unknown aspect
                    // are dropped in the next step.
                    SignalAspectDefinition? aspectDef = system.Aspects
                        .FirstOrDefault(a => a.Name == aspectName);
                    
                    if (aspectDef == null) continue;

                    List<XElement> showElements = appearance.Elements("show").ToList();
                    
                    // Only the first three show elements reach the head state JSON.
                    string headStateJson = BuildHeadStateJson(showElements);
                    
                    // This test looks at every show element, including any beyond the third that
                    // BuildHeadStateJson leaves out. A value such as "flashyellow" sets the flag.
                    bool hasFlash = showElements.Any(s => 
                        s.Value.Contains("Flash", StringComparison.OrdinalIgnoreCase));

                    SignalAppearanceMap map = SignalAppearanceMap.Create(
                        system.Id,
                        signalType,
                        aspectDef.Id,
                        headStateJson,
                        hasFlash);

                    system.AppearanceMaps.Add(map);
                }
            }

            // The system is added and saved only after every document has parsed, so its aspects
            // and maps are stored together in a single save.
            _context.SignalSystemDefinitions.Add(system);
            await _context.SaveChangesAsync(ct);

            _logger.LogInformation(
                "Imported signal system '{Name}' with {AspectCount} aspects and {MapCount} appearance maps",
                systemName, system.Aspects.Count, system.AppearanceMaps.Count);

            return Result<SignalSystemDefinition>.Success(system);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error importing JMRI signal system from XML");
            // The caller gets only a generic message, and the exception details go to the log.
            return Result<SignalSystemDefinition>.Failure("An error occurred while importing the signal system");
        }
    }

    /// <summary>
    /// The projection runs inside the query, and its counts leave out soft-deleted aspects and
    /// maps. Results are ordered by name. When no systems exist, the method succeeds with an empty
    /// list.
    /// </summary>
    public async Task<Result<List<SignalSystemSummary>>> GetAvailableSystemsAsync(CancellationToken ct = default)
    {
        try
        {
            List<SignalSystemSummary> systems = await _context.SignalSystemDefinitions
                .Where(s => s.DeletedAt == null)
                .Select(s => new SignalSystemSummary
                {
                    Id = s.Id,
                    Name = s.Name,
                    Description = s.Description,
                    Country = s.Country,
                    Year = s.Year,
                    IsBuiltIn = s.IsBuiltIn,
                    AspectCount = s.Aspects.Count(a => a.DeletedAt == null),
                    AppearanceMapCount = s.AppearanceMaps.Count(m => m.DeletedAt == null)
                })
                .OrderBy(s => s.Name)
                .ToListAsync(ct);

            return Result<List<SignalSystemSummary>>.Success(systems);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting available signal systems");
            return Result<List<SignalSystemSummary>>.Failure("An error occurred while retrieving signal systems");
        }
    }

    /// <summary>
    /// Every mast of the layout that belongs to the current tenant and is not deleted gets the
    /// chosen system's aspect names, joined with commas in SortOrder order.
    /// </summary>
    public async Task<Result<bool>> ApplyToLayoutAsync(
        Guid layoutId, 
        string systemName, 
        CancellationToken ct = default)
    {
        try
        {
            Guid? tenantId = _tenantService.CurrentTenantId;
            // Without a tenant the method fails before running any query.
            if (!tenantId.HasValue)
            {
                return Result<bool>.Failure("Organization context not found");
            }

            // The system is looked up by name alone. Import and seeding both refuse to create a
            // second non-deleted system with the same name.
            SignalSystemDefinition? system = await _context.SignalSystemDefinitions
                .FirstOrDefaultAsync(s => s.Name == systemName && s.DeletedAt == null, ct);

            if (system == null)
            {
                return Result<bool>.Failure($"Signal system '{systemName}' not found");
            }

            List<LayoutSignalMast> masts = await _context.LayoutSignalMasts
                .Where(m => m.LayoutId == layoutId && 
                           m.OrganizationId == tenantId.Value && 
                           m.DeletedAt == null)
                .ToListAsync(ct);

            // The aspect names are fetched in a separate query ordered by SortOrder, which sets
            // the order of the names in the mast configuration string.
            List<string> aspectNames = await _context.SignalAspectDefinitions
                .Where(a => a.SignalSystemId == system.Id && a.DeletedAt == null)
                .OrderBy(a => a.SortOrder)
                .Select(a => a.Name)
                .ToListAsync(ct);

            // For example, aspects Clear, Approach and Stop give "Clear,Approach,Stop". A system
            // with no aspects gives an empty string.
            string aspectsList = string.Join(",", aspectNames);

            // A layout with no matching masts still succeeds, and the log reports 0 masts.
            foreach (LayoutSignalMast mast in masts)
            {
                mast.ConfigureAspects(aspectsList);
            }

            // The save runs even when no mast was changed.
            await _context.SaveChangesAsync(ct);

            _logger.LogInformation(
                "Applied signal system '{SystemName}' to {MastCount} masts on layout {LayoutId}",
                systemName, masts.Count, layoutId);

            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, 
                "Error applying signal system '{SystemName}' to layout {LayoutId}",
                systemName, layoutId);
            return Result<bool>.Failure("An error occurred while applying the signal system");
        }
    }

    /// <summary>
    /// Seeding can run repeatedly: systems whose name already exists are skipped. The result counts
    /// only the systems added by this call, so a second run returns 0.
    /// </summary>
    public async Task<Result<int>> SeedBuiltInSystemsAsync(CancellationToken ct = default)
    {
        try
        {
            int seededCount = 0;

            List<(string Name, string Description, string Country, int Year, List<(string AspectName, string Indication, int SpeedMph)> Aspects)> builtInSystems = GetBuiltInSystemDefinitions();

            foreach (var (name, description, country, year, aspects) in builtInSystems)
            {
                // Each built-in system is checked with its own query, by name only, so a user
                // import that already uses the same name stops that built-in from being seeded.
                bool exists = await _context.SignalSystemDefinitions
                    .AnyAsync(s => s.Name == name && s.DeletedAt == null, ct);

                if (!exists)
                {
                    SignalSystemDefinition system = SignalSystemDefinition.Create(
                        name, description, country, year, isBuiltIn: true);

                    int sortOrder = 0;
                    // As with imports, SortOrder follows list order starting at 0.
                    foreach (var (aspectName, indication, speedMph) in aspects)
                    {
                        SignalAspectDefinition aspect = SignalAspectDefinition.Create(
                            system.Id, aspectName, indication, speedMph, sortOrder++);
                        system.Aspects.Add(aspect);
                    }

                    _context.SignalSystemDefinitions.Add(system);
                    seededCount++;
                }
            }

            // A single save stores every newly added system, and it is skipped when nothing was
            // added.
            if (seededCount > 0)
            {
                await _context.SaveChangesAsync(ct);
            }

            _logger.LogInformation("Seeded {Count} built-in signal systems", seededCount);
            return Result<int>.Success(seededCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error seeding built-in signal systems");
            return Result<int>.Failure("An error occurred while seeding signal systems");
        }
    }

    /// <summary>
    /// Recognised keywords are matched case-insensitively, any other text is parsed as an integer,
    /// and anything else gives 0. For example, "medium" gives 30, "40" gives 40, and "fast" or a
    /// blank value gives 0, the same as "STOP". "Normal" and "Maximum" both map to 999.
    /// </summary>
    private static int ParseSpeed(string? speedValue)
    {
        if (string.IsNullOrWhiteSpace(speedValue)) return 0;

        return speedValue.ToUpperInvariant() switch
        {
            "STOP" or "STOP AND PROCEED" => 0,
            "RESTRICTED" => 15,
            "SLOW" => 15,
            "MEDIUM" => 30,
            "LIMITED" => 45,
            "NORMAL" or "MAXIMUM" => 999,
            _ => int.TryParse(speedValue, out int parsed) ? parsed : 0
        };
    }

    /// <summary>
    /// Show elements are assigned to positions by their order. For example, shows "Green" and "RED"
    /// give {"top":"green","middle":"red"}. A fourth show is ignored, and an empty list serializes
    /// to "{}".
    /// </summary>
    private static string BuildHeadStateJson(List<XElement> showElements)
    {
        var headState = new Dictionary<string, string>();
        
        // The position array caps the loop at three heads, however many show elements arrive.
        string[] headPositions = { "top", "middle", "bottom" };
        for (int i = 0; i < showElements.Count && i < headPositions.Length; i++)
        {
            headState[headPositions[i]] = showElements[i].Value.ToLowerInvariant();
        }

        return System.Text.Json.JsonSerializer.Serialize(headState);
    }

    /// <summary>
    /// Returns the fixed built-in systems in the shape that seeding deconstructs. Within each
    /// system, list order becomes SortOrder, and that order becomes the order of names that
    /// ApplyToLayoutAsync writes to masts. Each system name must differ from the others, because
    /// seeding identifies systems by name alone.
    /// </summary>
    private static List<(string Name, string Description, string Country, int Year, List<(string AspectName, string Indication, int SpeedMph)> Aspects)> GetBuiltInSystemDefinitions()
    {
        return new List<(string, string, string, int, List<(string, string, int)>)>
        {
            (
                "AAR-1946",
                "Association of American Railroads 1946 Signal System",
                "US",
                1946,
                new List<(string, string, int)>
                {
                    ("Clear", "Proceed", 999),
                    ("Advance Approach", "Prepare to pass next signal at Limited speed", 999),
                    ("Approach Medium", "Proceed preparing to pass next signal at Medium speed", 999),
                    ("Approach", "Proceed preparing to stop at next signal", 999),
                    ("Restricting", "Proceed at Restricted speed", 15),
                    ("Stop and Proceed", "Stop, then proceed at Restricted speed", 0),
                    ("Stop", "Stop", 0)
                }
            ),
            (
                "BNSF-1996",
                "Burlington Northern Santa Fe 1996 Signal System",
                "US",
                1996,
                new List<(string, string, int)>
                {
                    ("Clear", "Proceed at authorized speed", 999),
                    ("Advance Approach", "Proceed preparing to pass next signal at Limited speed", 999),
                    ("Approach Diverging", "Proceed preparing to take diverging route at next signal", 999),
                    ("Approach", "Proceed preparing to stop at next signal", 999),
                    ("Diverging Clear", "Proceed on diverging route at prescribed speed", 45),
                    ("Diverging Approach", "Proceed on diverging route preparing to stop at next signal", 30),
                    ("Restricting", "Proceed at Restricted speed", 15),
                    ("Stop", "Stop", 0)
                }
            ),
            (
                "UP-2008",
                "Union Pacific 2008 Signal System",
                "US",
                2008,
                new List<(string, string, int)>
                {
                    ("Clear", "Proceed", 999),
                    ("Advance Approach", "Prepare to pass next signal at Limited speed", 999),
                    ("Approach Diverging", "Prepare to take diverging route at next signal", 999),
                    ("Approach", "Prepare to stop at next signal", 999),
                    ("Diverging Clear", "Proceed on diverging route", 45),
                    ("Diverging Approach", "Diverging route, prepare to stop", 30),
                    ("Restricting", "Proceed at restricted speed", 15),
                    ("Stop and Proceed", "Stop, then restricted speed", 0),
                    ("Stop", "Stop", 0)
                }
            ),
            (
                "NS-2008",
                "Norfolk Southern 2008 Signal System",
                "US",
                2008,
                new List<(string, string, int)>
                {
                    ("Clear", "Proceed", 999),
                    ("Approach Limited", "Proceed approaching next signal at Limited speed", 999),
                    ("Limited Clear", "Proceed at Limited speed", 45),
                    ("Approach Medium", "Proceed approaching next signal at Medium speed", 999),
                    ("Approach", "Proceed preparing to stop at next signal", 999),
                    ("Medium Clear", "Proceed at Medium speed", 30),
                    ("Medium Approach", "Medium speed, prepare to stop", 30),
                    ("Restricting", "Proceed at Restricted speed", 15),
                    ("Stop", "Stop", 0)
                }
            ),
            (
                "BR-2003",
                "Network Rail (British) 2003 Signal System",
                "UK",
                2003,
                new List<(string, string, int)>
                {
                    ("Green", "Proceed", 999),
                    ("Double Yellow", "Preliminary caution", 999),
                    ("Yellow", "Caution", 999),
                    ("Red", "Danger - Stop", 0),
                    ("Flashing Yellow", "Preliminary caution with divergence", 999),
                    ("Flashing Double Yellow", "Preliminary caution proceed to junction", 999)
                }
            )
        };
    }
}
