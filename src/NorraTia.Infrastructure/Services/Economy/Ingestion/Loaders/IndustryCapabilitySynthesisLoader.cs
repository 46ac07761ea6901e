namespace NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders;

using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;

// Ingestion loader: SYNTHESIZES per-industry capability rows
// (<see cref="IndustryCapability"/>) from each <see cref="EconomyIndustry"/>'s
// <c>IndustryType</c>, so the coverage model can draw a real COMMODITY FLOW
// (origin industry --commodity--> destination industry) rather than an
// arbitrary null.
//
// HONEST DISPLAY CHOICE: capabilities come from NO external data source — they
// are wholly synthesized from each industry's IndustryType. The per-industry
// volume VALUES below are a coarse mapping keyed on IndustryType into
// per-commodity monthly car volumes, which a later real data source (e.g. an
// AAR/EIA-derived per-industry distribution) should replace. VolumeUnit is
// "Cars" (the count of loaded rail cars a facility ships or receives in a
// month). Seasonality is left null here (SeasonalProfileId NULL) and is applied
// at translation time. A synthesized source carries NO URL: the reference data
// is purely derived.
public sealed class IndustryCapabilitySynthesisLoader : IEconomyDataLoader
{
    /// <summary>
    /// This key is the descriptor's SourceKey, which identifies where these synthesized rows came
    /// from.
    /// </summary>
    public const string Key = "industry-capability-synthesis";

    // Industries read per chunk, which keeps the per-chunk memory bounded.
    private const int ChunkSize = 500;

    /// <summary>
    /// Only LoadAsync reads the context, and it reads with AsNoTracking, so nothing it loads is
    /// tracked for saving here.
    /// </summary>
    private readonly IApplicationDbContext _db;

    // The mapping is an ordered list of (Commodity, Direction, Load, monthly
    // Cars) rows per IndustryType. Types absent from the map yield NO
    // capabilities — an intentional honest gap, not a capability-free node.
    private static readonly Dictionary<IndustryType, (CommodityType Commodity, FlowDirection Direction, LoadType Load, int Cars)[]> Map = new()
    {
        [IndustryType.Refinery]          = [(CommodityType.CrudeOil,      FlowDirection.Supply, LoadType.Tank,     1200)],
        [IndustryType.Port]              = [(CommodityType.Chemicals,     FlowDirection.Demand, LoadType.Tank,      400)],
        [IndustryType.IntermodalDepot]   = [(CommodityType.Intermodal,    FlowDirection.Supply, LoadType.Container, 500),
                                            (CommodityType.Containers,    FlowDirection.Demand, LoadType.Container, 300)],
        [IndustryType.GrainElevator]     = [(CommodityType.Grain,         FlowDirection.Supply, LoadType.Covered,   500),
                                            (CommodityType.CrudeOil,      FlowDirection.Excess, LoadType.Tank,      400),
                                            (CommodityType.Fertilizer,    FlowDirection.Excess, LoadType.Tank,      600)],
        [IndustryType.FertilizerPlant]   = [(CommodityType.Stone,         FlowDirection.Demand, LoadType.Covered,   300)],
        [IndustryType.PaperMill]         = [(CommodityType.Timber,        FlowDirection.Demand, LoadType.Covered,   400),
                                            (CommodityType.Grain,         FlowDirection.Excess, LoadType.Covered,   200)],
        [IndustryType.Lumberyard]        = [(CommodityType.Timber,        FlowDirection.Demand, LoadType.Covered,   350)],
        [IndustryType.CementPlant]       = [(CommodityType.Timber,        FlowDirection.Demand, LoadType.Covered,   300),
                                            (CommodityType.Steel,         FlowDirection.Demand, LoadType.Boxcar,    300)],
        [IndustryType.VehicleAssembly]   = [(CommodityType.Timber,        FlowDirection.Demand, LoadType.Covered,   600),
                                            (CommodityType.Steel,         FlowDirection.Demand, LoadType.Boxcar,    400)],
        [IndustryType.SteelMill]         = [(CommodityType.Timber,        FlowDirection.Demand, LoadType.Covered,   200)],
        [IndustryType.LoadingFacility]   = [(CommodityType.Intermodal,    FlowDirection.Excess, LoadType.Container,  80)],
    };

    /// <summary>
    /// AccessNotes records the ordering rule: this loader reads EconomyIndustry rows that are
    /// already stored. If it runs before the industry loaders, it finds no parents and yields no
    /// batches.
    /// </summary>
    public EconomyDataSourceDescriptor Descriptor { get; } = new()
    {
        SourceKey = Key,
        DisplayName = "Synthesized Industry Capabilities",
        Publisher = "NorraTia (synthesized)",
        License = "Public Domain",
        LicenseUrl = "https://www.usa.gov/government-works",
        AttributionText = "Industry→commodity capabilities (what each facility produces/consumes, in which direction, at what monthly car volume) synthesized from each EconomyIndustry's IndustryType. No external source; synthesized reference data, dedicated to the public domain.",
        IsPersistable = true,
        AccessNotes = "Synthesized from already-ingested global EconomyIndustry rows (OrganizationId NULL); must run after the industry loaders (e.g. wikidata-industries). VolumeUnit = 'Cars'; seasonality applied at translation time (SeasonalProfileId NULL). A real per-industry volume distribution is a future refinement.",
    };

    public IndustryCapabilitySynthesisLoader(IApplicationDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    // Builds the capability rows for a single industry from its IndustryType.
    // Returns an empty list for an unmapped or unparseable type. Pure logic
    // exposed for testing.
    public static IReadOnlyList<IndustryCapability> BuildCapabilities(EconomyIndustry industry)
    {
        // A null industry throws. An industry with an unknown type does not throw and instead
        // returns an empty list.
        ArgumentNullException.ThrowIfNull(industry);

        // IndustryType is stored as a string. A value that does not parse as the enum, or parses
        // but has no entry in Map, yields no capabilities rather than an exception.
        if (!Enum.TryParse<IndustryType>(industry.IndustryType, out var type) || !Map.TryGetValue(type, out var rows))
        {
            return [];
        }

        var list = new List<IndustryCapability>(rows.Length);
        foreach (var row in rows)
        {
            // The commodity is stored as its enum name, and the volume unit is always the literal
            // "Cars". One capability row is produced per map tuple, in map order, so a
            // GrainElevator yields three rows.
            list.Add(IndustryCapability.Create(
                industry.Id,
                row.Commodity.ToString(),
                row.Direction,
                row.Cars,
                "Cars",
                row.Load,
                seasonalProfileId: null));
        }
        return list;
    }

    public async IAsyncEnumerable<EconomyDataBatch> LoadAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Only global (curated) industries: OrganizationId NULL. Industries
        // whose IndustryType has NO mapping yield zero capabilities — an
        // intentional honest gap.
        var query = _db.Set<EconomyIndustry>().AsNoTracking()
            .Where(i => i.OrganizationId == null)
            .OrderBy(i => i.Id);

        var skip = 0;
        while (true)
        {
            // Cancellation is checked once per chunk, before each query, and the query itself also
            // receives the token.
            cancellationToken.ThrowIfCancellationRequested();

            // Paging uses Skip/Take over the ordering by Id, so every page is stable and no
            // industry is read twice or skipped. With 1,200 industries, the pages start at offsets
            // 0, 500 and 1000, and the last page holds 200 rows.
            var parents = await query.Skip(skip).Take(ChunkSize).ToListAsync(cancellationToken).ConfigureAwait(false);
            if (parents.Count == 0)
            {
                yield break;
            }

            // The list is sized to the parent count as a starting capacity only. Types that map to
            // several rows make the list grow past it.
            var capabilities = new List<IndustryCapability>(parents.Count);
            foreach (var industry in parents)
            {
                capabilities.AddRange(BuildCapabilities(industry));
            }

            // A chunk whose industries are all unmapped produces no batch at all, so consumers
            // never receive a batch with an empty capability list.
            if (capabilities.Count > 0)
            {
                yield return new EconomyDataBatch
                {
                    IndustryCapabilities = capabilities,
                };
            }

            // A short page means the table is used up, which saves one more round trip that would
            // only return nothing. When the count is an exact multiple of ChunkSize, the next
            // query comes back empty and the check above ends the loop instead.
            if (parents.Count < ChunkSize)
            {
                break;
            }

            skip += ChunkSize;
        }
    }
}
