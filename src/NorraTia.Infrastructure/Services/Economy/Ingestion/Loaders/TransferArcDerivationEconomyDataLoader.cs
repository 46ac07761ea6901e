/*
 * Builds mode-transfer arcs between port or airport nodes and nearby intermodal or terminal nodes
 * already stored in the database, and returns them as one batch. Two queries read undeleted nodes
 * inside a fixed longitude/latitude box: one for ports and airports, one for facilities, which are
 * then grouped by Code. Each port is matched by its code to one facility code group. The
 * facilities in that group are then checked by distance, and the first one within range gets a
 * forward and a reverse arc for every mode pair that Topology lists for the port's type. Nothing
 * is yielded until every port has been processed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Services.Economy.Ingestion;
using static NorraTia.Infrastructure.Services.Economy.Ingestion.GeometryImportHelper;

namespace NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders;

/// <summary>
/// Derives multimodal transfer (mode-transition) arcs from already-ingested economy nodes.
/// No external source / credential — all inputs are the domain's own public-domain port,
/// airport and intermodal-facility layers. For each seaport/airport co-located with an
/// intermodal (terminal) of the matching pair, it emits a bidirectional arc between
/// the co-located nodes, directly feeding the mode-share case-comparison engine.
/// </summary>
public sealed partial class TransferArcDerivationEconomyDataLoader(IApplicationDbContext db) : IEconomyDataLoader
{
    /// <summary>
    /// Used as the descriptor's SourceKey and stamped as SourceKey on every arc produced here.
    /// </summary>
    public const string Key = "derived-transfer-arcs";
    public EconomyDataSourceDescriptor Descriptor { get; } = new EconomyDataSourceDescriptor
    {
        SourceKey = Key,
        DisplayName = "Derived Multimodal Transfer Arcs",
        Publisher = "NorraTia (derived)",
        License = "Public Domain",
        LicenseUrl = "https://www.usa.gov/government-works",
        AttributionText = "Mode-transition (transload) arcs derived from the public-domain port / airport / intermodal node layers (NGA WPI, OurAirports, BTS NTAD). No additional source; derived data.",
        IsPersistable = true,
        AccessNotes = "Derived from already-ingested EconomyNodes; must run after the node loaders."
    };

    private const int BatchSize = 2000;

    /// <summary>Default capacity / elasticity by node type.</summary>
    private static readonly IReadOnlyDictionary<EconomyNodeType, (EconomyMode from, EconomyMode to, decimal cap, int elast)[]> Topology =
        new Dictionary<EconomyNodeType, (EconomyMode from, EconomyMode to, decimal cap, int elast)[]>
        {
            // Waterway (port/terminal) <-> Rail and Truck.
            [EconomyNodeType.Terminal] = new[]
            {
                (EconomyMode.Waterway, EconomyMode.Rail, 12m, 200), (EconomyMode.Rail, EconomyMode.Waterway, 12m, 200),
                (EconomyMode.Waterway, EconomyMode.Truck, 8m, 300), (EconomyMode.Truck, EconomyMode.Waterway, 8m, 300),
            },
            // Airport <-> Truck (air-cargo drayage).
            [EconomyNodeType.Airport] = new[]
            {
                (EconomyMode.Air, EconomyMode.Truck, 3m, 50), (EconomyMode.Truck, EconomyMode.Air, 3m, 50),
            },
            // Intermodal (rail yard) <-> Truck.
            [EconomyNodeType.Intermodal] = new[]
            {
                (EconomyMode.Rail, EconomyMode.Truck, 4m, 120), (EconomyMode.Truck, EconomyMode.Rail, 4m, 120),
            },
        };

    [SuppressMessage("Style", "VSTHRD200:Use Async suffix for async methods", Justification = "IEconomyDataLoader.LoadAsync is a fixed sync-streaming API.")]
    public async IAsyncEnumerable<EconomyDataBatch> LoadAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Co-locate by the shared Code ("place.id" identity column): seaports/airports are
        // keyed "WPI:"/"OURAIRPORTS:"-prefixed, the matching intermodals/terminals by the bare
        // identity. The bbox window keeps it domestic-US.
        const decimal minLon = -127, minLat = 23, maxLon = -63, maxLat = 50;
        // Great-circle distance in kilometres between port and facility. A facility whose code
        // matches but lies more than 15 km away produces no arcs.
        const int proximityKm = 15;

        // NodeType is stored as the enum member name, so the filters compare against nameof
        // strings. Only Id and Code are projected, so type and coordinates are fetched again per
        // match below.
        IReadOnlyList<(Guid PortId, string Code)> ports = (await db.EconomyNodes
            .Where(n => n.Latitude >= minLat && n.Latitude <= maxLat && n.Longitude >= minLon && n.Longitude <= maxLon)
            .Where(n => n.NodeType == nameof(EconomyNodeType.Seaport) || n.NodeType == nameof(EconomyNodeType.Airport))
            .Where(n => n.DeletedAt == null)
            .Select(n => new { n.Id, n.Code })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false))
            .Select(n => (n.Id, n.Code))
            .ToList();

        IReadOnlyList<(Guid PlaceId, string Code)> facilities = (await db.EconomyNodes
            .Where(n => n.Latitude >= minLat && n.Latitude <= maxLat && n.Longitude >= minLon && n.Longitude <= maxLon)
            .Where(n => n.NodeType == nameof(EconomyNodeType.Intermodal) || n.NodeType == nameof(EconomyNodeType.Terminal))
            .Where(n => n.DeletedAt == null)
            .Select(n => new { n.Id, n.Code })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false))
            .Select(n => (n.Id, n.Code))
            .ToList();

        // Facilities sharing a Code fall into one list. The dictionary's enumeration order decides
        // which code group a port meets first.
        Dictionary<string, List<Guid>> byCode = facilities
            .GroupBy(f => f.Code)
            .ToDictionary(g => g.Key, g => g.Select(f => f.PlaceId).ToList());

        var arcs = new List<EconomyTradeArc>();
        foreach ((Guid portId, string portCode) in ports)
        {
            // Drops everything up to and including the first colon, e.g. "X:ABC" becomes "ABC" and
            // "A:B:C" becomes "B:C". A code without a colon is kept whole.
            string baseCode = portCode.Contains(':') ? portCode.Substring(portCode.IndexOf(':') + 1) : portCode;
            // A port/airport is co-located with the intermodal whose code matches: exactly on the
            // full or stripped identity, or on the same "US-NN-…" state prefix.
            foreach (KeyValuePair<string, List<Guid>> kv in byCode)
            {
                // The last clause applies only to colon-free codes: both codes must start with
                // "US-" and agree on the segment after the first hyphen.
                if (kv.Key == portCode || kv.Key == baseCode
                    || (portCode.Contains(':') && kv.Key == baseCode)
                    || (!portCode.Contains(':') && kv.Key.StartsWith("US-", StringComparison.Ordinal)
                        && baseCode.StartsWith("US-", StringComparison.Ordinal)
                        && string.Equals(kv.Key.Split('-')[1], baseCode.Split('-')[1], StringComparison.Ordinal)))
                {
                    // The port row is reloaded here to read its NodeType. Enum.Parse turns the
                    // stored name back into the enum.
                    EconomyNodeType ntype = Enum.Parse<EconomyNodeType>((await db.EconomyNodes.FirstAsync(n => n.Id == portId, cancellationToken).ConfigureAwait(false)).NodeType);
                    // Seaport and Airport are the only types queried, and both map to a Topology
                    // key, so the skip applies only to some other stored type.
                    if (!Topology.TryGetValue(ntype == EconomyNodeType.Seaport ? EconomyNodeType.Terminal : ntype, out (EconomyMode from, EconomyMode to, decimal cap, int elast)[]? tier))
                    {
                        continue;
                    }

                    // A second load of the same port row supplies its coordinates and Code for the
                    // distance check and the arc keys.
                    EconomyNode? portNode = await db.EconomyNodes.FirstAsync(n => n.Id == portId, cancellationToken).ConfigureAwait(false);
                    foreach (Guid placeId in kv.Value)
                    {
                        (EconomyMode mode, EconomyMode toMode, decimal cap, int elast)[] spec = tier;
                        EconomyNode? facility = await db.EconomyNodes.FirstAsync(n => n.Id == placeId, cancellationToken).ConfigureAwait(false);
                        bool emitted = false;
                        // The distance does not depend on the route, so for a given facility
                        // either every route passes the check or none does.
                        foreach ((EconomyMode mode, EconomyMode toMode, decimal cap, int elast) route in spec)
                        {
                            (decimal portLat, decimal portLon) = (portNode.Latitude, portNode.Longitude);
                            (decimal facilityLat, decimal facilityLon) = (facility.Latitude, facility.Longitude);
                            double dkm = (double)HaversineKm((double)portLat, (double)portLon, (double)facilityLat, (double)facilityLon);
                            if (dkm > proximityKm)
                            {
                                continue;
                            }

                            // For distances of at least 1 km the division cancels the dkm factor,
                            // leaving the value returned for the route's mode. Below 1 km the
                            // result is scaled by dkm, so 0.5 km gives half of it.
                            decimal mpu = (decimal)(dkm * (NorraTia.Application.Economy.Services.ICorridorService.ComputeEffectiveDistanceMiles(dkm, route.mode) / Math.Max(dkm, 1.0)));
                            // Forward arc from port to facility in the route's from-mode. It has a
                            // fixed confidence of 0.6 and a timestamp taken at creation.
                            arcs.Add(new EconomyTradeArc
                            {
                                SourceKey = Key,
                                SourceRecordId = $"derived-transfer:{portNode.Code}->{facility.Code}:{route.mode}->{route.toMode}",
                                ArcIdentityKey = $"derived-transfer|{portNode.Code}|{facility.Code}|{route.mode}-{route.toMode}",
                                FromNodeId = portId,
                                ToNodeId = placeId,
                                PrimaryMode = route.mode,
                                CapacityUnitsPerDay = route.cap,
                                ElasticityThresholdMiles = route.elast,
                                PerUnitDistanceCost = mpu,
                                Confidence = 0.6m,
                                FreshnessUtc = DateTime.UtcNow,
                                Status = "Active",
                                EvidenceUri = new Uri("https://www.usa.gov/government-works"),
                            });
                            // The arc just added is read back so the reverse arc can reuse its
                            // keys with a rev suffix, keeping the two identities distinct.
                            EconomyTradeArc reverse = arcs.Last();
                            // The reverse arc runs from facility to port with the route's to-mode
                            // as its primary mode, and shares the capacity, threshold and cost.
                            arcs.Add(new EconomyTradeArc
                            {
                                SourceKey = Key,
                                SourceRecordId = reverse.SourceRecordId + ":rev",
                                ArcIdentityKey = reverse.ArcIdentityKey + "|rev",
                                FromNodeId = placeId,
                                ToNodeId = portId,
                                PrimaryMode = route.toMode,
                                CapacityUnitsPerDay = route.cap,
                                ElasticityThresholdMiles = route.elast,
                                PerUnitDistanceCost = mpu,
                                Confidence = 0.6m,
                                FreshnessUtc = DateTime.UtcNow,
                                Status = "Active",
                                EvidenceUri = new Uri("https://www.usa.gov/government-works"),
                            });

                            emitted = true;
                        }

                        // This break runs once a facility has emitted arcs, so other facilities
                        // sharing the same code are tried until one lies within range.
                        if (emitted)
                        {
                            break; // first matching intermodal for a given port identity is enough
                        }
                    }

                    // Once a code group has matched and its topology has been found, the port
                    // stops scanning other groups, even if no facility in that group was in range.
                    break; // matched this port/airport identity; do not double-match another intermodal code
                }
            }
        }

        // The only batch carries every arc collected; trade links and product flows are empty.
        yield return new EconomyDataBatch(Descriptor, arcs.ToArray(), Array.Empty<EconomyTradeLink>(), Array.Empty<EconomyProductFlow>());
    }
}
