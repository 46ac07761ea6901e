using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.Npc;

/// <summary>
/// Intersects an adapter's declared tool catalog with a persona's role-based allowlist.
/// The filtered result is the only set of tools the planner is allowed to see for a session.
/// </summary>
public interface INpcToolFilter
{
    /// <summary>Filters by explicit allowlist.</summary>
    IReadOnlyList<string> Filter(string availableToolsJson, IEnumerable<string> roleAllowedTools);

    /// <summary>Convenience overload — looks up the role's preset and filters.</summary>
    IReadOnlyList<string> Filter(string availableToolsJson, NpcRole role);

    /// <summary>JSON-array shorthand for engine adapters that emit JSON.</summary>
    string FilterToJson(string availableToolsJson, IEnumerable<string> roleAllowedTools);

    /// <summary>
    /// Same as the role overload of Filter, but returns a JSON array for engine adapters that emit
    /// JSON.
    /// </summary>
    string FilterToJson(string availableToolsJson, NpcRole role);
}
