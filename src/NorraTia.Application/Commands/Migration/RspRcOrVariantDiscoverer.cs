/*
 * Walks a corpus directory two levels deep (framework, then variant) plus an optional "_overlays"
 * folder, and for each folder looks for a matching grounding manifest under a separate research
 * root. Lookup prefers a file named for the specific variant or overlay and falls back to a shared
 * one; folders with neither are silently left out. Results list every framework variant first,
 * then overlays, each group in ordinal path order so repeated runs give the same sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace NorraTia.Application.Commands.Migration;

/// <summary>
/// Discovers <c>{Framework}/{Variant}/grounding-manifest.json</c> paths under a corpus root and
/// pairs each with the research-folder manifest that supplies its provenance metadata.
/// </summary>
public sealed record DiscoveredVariant(string VariantRoot, string ManifestPath, string DisplayName);

public sealed class RspRcOrVariantDiscoverer
{
    public IReadOnlyList<DiscoveredVariant> Discover(string corpusRoot, string researchRoot)
    {
        // Only the corpus root is checked; a missing research root makes every lookup fail,
        // yielding an empty list instead of an exception.
        if (!Directory.Exists(corpusRoot))
            throw new DirectoryNotFoundException($"Corpus root not found: {corpusRoot}");

        var results = new List<DiscoveredVariant>();

        // Framework directories: skip anything starting with '_' (overlays live separately).
        foreach (var framework in Directory.EnumerateDirectories(corpusRoot)
                                           .Where(d => !Path.GetFileName(d).StartsWith('_'))
                                           .OrderBy(d => d, StringComparer.Ordinal))
        {
            var frameworkName = Path.GetFileName(framework);
            foreach (var variant in Directory.EnumerateDirectories(framework)
                                             .OrderBy(d => d, StringComparer.Ordinal))
            {
                var variantName = Path.GetFileName(variant);
                var specific = Path.Combine(researchRoot, "eras", frameworkName, $"grounding-manifest-{variantName}.json");
                var generic = Path.Combine(researchRoot, "eras", frameworkName, "grounding-manifest.json");
                // For framework "abc" and variant "v1", eras/abc/grounding-manifest-v1.json wins
                // over eras/abc/grounding-manifest.json, and the display name becomes "ABC-V1".
                string? manifest = File.Exists(specific) ? specific
                                 : File.Exists(generic) ? generic
                                 : null;
                if (manifest is not null)
                {
                    results.Add(new DiscoveredVariant(
                        VariantRoot: variant,
                        ManifestPath: manifest,
                        DisplayName: $"{frameworkName.ToUpperInvariant()}-{variantName.ToUpperInvariant()}"));
                }
            }
        }

        // Overlay directories live under "_overlays" in the corpus root.
        var overlaysDir = Path.Combine(corpusRoot, "_overlays");
        if (Directory.Exists(overlaysDir))
        {
            foreach (var overlay in Directory.EnumerateDirectories(overlaysDir).OrderBy(d => d, StringComparer.Ordinal))
            {
                var overlayName = Path.GetFileName(overlay);
                // Unlike framework lookups, the overlay-specific manifest sits flat in the
                // overlays folder while the generic one sits in a subfolder named after the
                // overlay.
                var specific = Path.Combine(researchRoot, "overlays", $"grounding-manifest-{overlayName}.json");
                var generic = Path.Combine(researchRoot, "overlays", overlayName, "grounding-manifest.json");
                string? manifest = File.Exists(specific) ? specific
                                 : File.Exists(generic) ? generic
                                 : null;
                if (manifest is not null)
                {
                    results.Add(new DiscoveredVariant(
                        VariantRoot: overlay,
                        ManifestPath: manifest,
                        DisplayName: $"Overlay-{overlayName.ToUpperInvariant()}"));
                }
            }
        }

        // The list is returned even if empty; callers get no signal about which folders lacked a
        // manifest.
        return results;
    }
}
