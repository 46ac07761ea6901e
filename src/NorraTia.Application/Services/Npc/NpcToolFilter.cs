using System.Collections.Generic;
using System.Text.Json;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.Npc;

/// <summary>
/// Canonical tool-allow-list filter.
///
/// The result is
///   always_available ∪ (declared_tools ∩ role_allow_list)
/// with the always-available tools first, followed by the allowed declared tools in
/// their original declaration order from
/// <see cref="NpcRoleBehaviorCatalog.AvailableToolsJson"/>.
///
/// Malformed JSON → no declared tools (no exception).
/// </summary>
public sealed class NpcToolFilter : INpcToolFilter
{
    /// <inheritdoc />
    public IReadOnlyList<string> Filter(string availableToolsJson, IEnumerable<string>? roleAllowedTools)
    {
        // Malformed, blank or non-array JSON yields an empty list, so the result falls back to the
        // always-available tools alone.
        var requested = ParseRequested(availableToolsJson);
        // A null allow-list admits no declared tools; it does not mean that every tool is allowed.
        var allowSet = roleAllowedTools is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(roleAllowedTools, StringComparer.Ordinal);

        var results = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Always-available first so observation tools surface predictably at the front
        // of any downstream priority-ordering pass.
        foreach (var t in NpcToolAllowlist.AlwaysAvailableTools)
        {
            if (seen.Add(t)) results.Add(t);
        }

        // Declared tools keep their declaration order. Blank entries, entries already in the
        // always-available set and tools outside the role's allow-list are dropped, and later
        // duplicates are dropped too.
        foreach (var t in requested)
        {
            if (string.IsNullOrWhiteSpace(t)) continue;
            if (NpcToolAllowlist.AlwaysAvailableTools.Contains(t)) continue; // dedup against AAT
            if (!allowSet.Contains(t)) continue;
            if (seen.Add(t)) results.Add(t);
        }

        return results;
    }

    /// <inheritdoc />
    public IReadOnlyList<string> Filter(string availableToolsJson, NpcRole role)
        => Filter(availableToolsJson, NpcToolAllowlist.ForRole(role));

    /// <inheritdoc />
    public string FilterToJson(string availableToolsJson, IEnumerable<string>? roleAllowedTools)
        => JsonSerializer.Serialize(Filter(availableToolsJson, roleAllowedTools));

    /// <inheritdoc />
    public string FilterToJson(string availableToolsJson, NpcRole role)
        => JsonSerializer.Serialize(Filter(availableToolsJson, role));

    /// <summary>
    /// Parses the catalog <c>AvailableToolsJson</c> JSON array into an ordered string list.
    /// Returns empty (NEVER throws) if the JSON is malformed.
    /// </summary>
    private static List<string> ParseRequested(string availableToolsJson)
    {
        if (string.IsNullOrWhiteSpace(availableToolsJson))
        {
            return new List<string>();
        }

        try
        {
            using var doc = JsonDocument.Parse(availableToolsJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return new List<string>();
            }

            var results = new List<string>();
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // Non-string array elements such as numbers or objects are skipped one by one
                // rather than rejecting the whole array.
                if (el.ValueKind != JsonValueKind.String) continue;
                var s = el.GetString();
                if (!string.IsNullOrWhiteSpace(s))
                {
                    results.Add(s);
                }
            }

            return results;
        }
        catch (JsonException)
        {
            return new List<string>();
        }
    }
}
