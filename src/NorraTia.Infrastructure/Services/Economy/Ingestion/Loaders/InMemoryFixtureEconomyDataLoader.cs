/*
 * Supplies one fixed batch of economy graph data as an async stream for the ingestion pipeline:
 * three nodes, one rail edge between the two rail nodes, one industry and one carrier. Node ids
 * come from hashing the source key with each external id, so repeated loads yield the same ids,
 * and the edge and industry that reference those ids stay consistent across runs. The GeoJSON
 * constants feed the geometry helpers that place the port and size the edge.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders;

/// <summary>
/// Public-domain fixture loader: a small, hand-built, fictional dataset used to exercise the ingestion pipeline
/// end-to-end. Carries a Public-Domain mark on its <see cref="Descriptor"/> so the attribution surface can be checked
/// without a real upstream source. A deliberately tiny 3-node corridor (a port, an intermodal yard and a classification
/// yard) with one industry and one carrier, with deterministic ids. Holds no connection strings, app secrets, or
/// licensed bulk data.
/// </summary>
public sealed class InMemoryFixtureEconomyDataLoader : IEconomyDataLoader
{
    /// <summary>
    /// This key is part of the hash input in DeterministicId, so changing it changes every node id.
    /// </summary>
    public const string Key = "fixture-toy-pd";
    /// <summary>
    /// GeoJSON lists each position as longitude then latitude; this line is measured between the
    /// two rail nodes to get the edge length.
    /// </summary>
    private const string CorridorLineGeoJson = "{ \"type\": \"LineString\", \"coordinates\": [ [-118.216, 33.754], [-118.21, 33.9], [-118.20, 34.05] ] }";
    private const string PortPointGeoJson = "{ \"type\": \"Point\", \"coordinates\": [-118.216, 33.754] }";

    public EconomyDataSourceDescriptor Descriptor { get; } = new()
    {
        SourceKey = Key,
        DisplayName = "Fixture Toy Source (Public Domain)",
        Publisher = "NorraTia Test Harness",
        License = "Public Domain",
        LicenseUrl = "https://creativecommons.org/publicdomain/mark/1.0/",
        AttributionText = "Fixture data — public domain. No attribution required.",
        SourceUrl = "https://example.invalid/fixture",
        IsPersistable = true,
        AccessNotes = "Synthetic 3-node toy graph for framework verification; not real geography.",
    };

    public async IAsyncEnumerable<EconomyDataBatch> LoadAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Yield once so callers always go through a genuinely asynchronous path.
        await Task.Yield();

        // If parsing yields null, the same position is used directly; LatLon takes latitude first,
        // the reverse of the GeoJSON order.
        var port = GeometryImportHelper.ParseRepresentativePoint(PortPointGeoJson) ?? new GeometryImportHelper.LatLon(33.754m, -118.216m);

        var portNode = EconomyNode.Create(EconomyMode.Maritime, EconomyNodeType.Port, "Fixture Port", port.Latitude, port.Longitude,
            "USA", "US-CA", "Modern", null, null, externalSourceCode: "FIXTURE", externalSourceId: "PORT-001");
        portNode.OverrideId(DeterministicId("PORT-001"));
        portNode.SetProvenance(ProvenanceConfidence.Verified, "Fixture-PD");

        var yardNode = EconomyNode.Create(EconomyMode.Rail, EconomyNodeType.IntermodalYard, "Fixture Intermodal Yard", 33.9m, -118.21m,
            "USA", "US-CA", "Modern", null, null, externalSourceCode: "FIXTURE", externalSourceId: "IMY-002");
        // The id is replaced before the edge and industry below read yardNode.Id and
        // classYardNode.Id; moving this after them would leave those references pointing at
        // whatever id Create assigned.
        yardNode.OverrideId(DeterministicId("IMY-002"));
        yardNode.SetProvenance(ProvenanceConfidence.Verified, "Fixture-PD");

        var classYardNode = EconomyNode.Create(EconomyMode.Rail, EconomyNodeType.ClassificationYard, "Fixture Class Yard", 34.05m, -118.20m,
            "USA", "US-CA", "Modern", null, null, externalSourceCode: "FIXTURE", externalSourceId: "CY-003");
        classYardNode.OverrideId(DeterministicId("CY-003"));
        classYardNode.SetProvenance(ProvenanceConfidence.Verified, "Fixture-PD");

        var length = GeometryImportHelper.DeriveEdgeDistanceKm(CorridorLineGeoJson,
            new GeometryImportHelper.LatLon(yardNode.Latitude, yardNode.Longitude),
            new GeometryImportHelper.LatLon(classYardNode.Latitude, classYardNode.Longitude));

        // Only the two rail nodes are joined, so the port node has no edge in this batch.
        var edge = EconomyEdge.Create(yardNode.Id, classYardNode.Id, EconomyMode.Rail, length, 2m, 40,
            "Modern", null);
        // Marked Estimated rather than Verified because the length is computed from geometry, not
        // given as data.
        edge.SetProvenance(ProvenanceConfidence.Estimated, "Derived:geojson-corridor-length");

        var industry = EconomyIndustry.Create("Fixture Grain Terminal", "GrainProcessor", null, classYardNode.Id, 34.05m, -118.20m,
            "USA", "US-CA", 1955, null, "Modern", null);
        industry.SetProvenance(ProvenanceConfidence.Verified, "Fixture-PD");

        var carrier = Carrier.CreateNpc("Fixture Railroad", "FIX", null, null, "[\"Rail\"]", 1948, null, null);
        carrier.SetProvenance(ProvenanceConfidence.Verified, "Fixture-PD");

        // Exactly one batch is produced, and enumeration ends after it.
        yield return new EconomyDataBatch
        {
            Nodes = new[] { portNode, yardNode, classYardNode },
            Edges = new[] { edge },
            Industries = new[] { industry },
            Carriers = new[] { carrier },
        };
    }

    /// <summary>
    /// For example, "PORT-001" hashes the text "fixture-toy-pd:PORT-001". MD5 returns 16 bytes, the
    /// exact size the Guid constructor needs, and the same input always gives the same Guid.
    /// </summary>
    private static Guid DeterministicId(string externalId)
    {
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes($"{Key}:{externalId}"));
        return new Guid(bytes);
    }
}
