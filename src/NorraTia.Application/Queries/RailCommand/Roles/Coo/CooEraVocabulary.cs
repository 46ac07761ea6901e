using NorraTia.Domain.Enums;

namespace NorraTia.Application.Queries.RailCommand.Roles.Coo;

/// <summary>
/// Era-tuned vocabulary shared by the COO cockpit panels and Start From Era (§4.4 / §15.2): parses the
/// loose era code the frontend sends (garbage → Current) and carries the
/// era-flavored program names Start From Era seeds into RailCommandProgram.
/// </summary>
internal static class CooEraVocabulary
{
    /// <summary>
    /// Any code that is empty, null or not an enum name falls back to Current; matching ignores
    /// case, so "diesel" parses as Diesel.
    /// </summary>
    public static RailroadEra ParseEra(string eraCode) =>
        Enum.TryParse<RailroadEra>(eraCode, ignoreCase: true, out var era) ? era : RailroadEra.Current;

    /// <summary>The COO's working title in each era (the same person, renamed by historical terminology).</summary>
    public static string RoleTitle(RailroadEra era) => era switch
    {
        RailroadEra.Steam => "General Manager",
        RailroadEra.SteamModernized => "General Superintendent",
        RailroadEra.Diesel => "Vice President — Operations",
        _ => "Chief Operating Officer"
    };

    /// <summary>Name + percent-complete the seed writes for one era's Programs Board rows (§4.3/§4.4).</summary>
    public static IReadOnlyList<(string Name, int Percent)> SeededPrograms(RailroadEra era) => era switch
    {
        RailroadEra.Steam => new[] { ("Through-freight scheduling", 40), ("Watering-station network", 65), ("Division superintendent framework", 55) },
        RailroadEra.SteamModernized => new[] { ("Centralized traffic control trial", 30), ("Heavy-Mikado power program", 60), ("Division consolidation", 45) },
        RailroadEra.Diesel => new[] { ("Dieselization conversion", 70), ("Hump-yard automation", 35), ("Centralized traffic control rollout", 50) },
        _ => new[] { ("PTC v2 deployment", 82), ("Service-design refresh", 48), ("PSR Powder River", 61), ("Locomotive-utilization framework", 55) }
    };
}
