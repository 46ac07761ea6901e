using System.Text.Json;
using NorraTia.Application.DTOs.Rules;

namespace NorraTia.Application.Commands.Migration;

/// <summary>
/// Reads a variant's grounding-manifest.json: the provenance metadata (country, publisher,
/// citation, license, grounding sources) of the rulebook the variant becomes.
/// </summary>
public sealed class RspRcOrManifestReader
{
    public RulebookMetadataDto Read(string manifestPath) =>
        JsonSerializer.Deserialize<RulebookMetadataDto>(File.ReadAllText(manifestPath))
        ?? throw new InvalidDataException($"Empty grounding manifest: {manifestPath}");
}

/// <summary>
/// Assembles one variant into a rulebook bundle: the manifest's metadata plus every section and
/// rule of the variant's <c>sections/*.json</c> and <c>rules/*.json</c> files (each a JSON array),
/// read in file-name order.
/// </summary>
public sealed class RspRcOrBundleAssembler
{
    public RulebookBundleDto Assemble(DiscoveredVariant variant, RulebookMetadataDto metadata) => new()
    {
        Rulebook = metadata,
        Sections = ReadAll<SectionDto>(Path.Combine(variant.VariantRoot, "sections")),
        Rules = ReadAll<RuleDto>(Path.Combine(variant.VariantRoot, "rules")),
    };

    private static List<T> ReadAll<T>(string folder) => !Directory.Exists(folder)
        ? new List<T>()
        : Directory.EnumerateFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal)
            .SelectMany(f => JsonSerializer.Deserialize<List<T>>(File.ReadAllText(f)) ?? new List<T>())
            .ToList();
}
