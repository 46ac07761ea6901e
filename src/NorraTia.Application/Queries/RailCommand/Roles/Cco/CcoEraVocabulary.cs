/*
 * Turns an era code into a RailroadEra and supplies era-specific wording: a role title and a
 * default list of named programs with integer probabilities. The fallback era from ParseEra gets
 * "Chief Marketing Officer" from RoleTitle but the catch-all program list from SeededPrograms,
 * because only RoleTitle has an arm for it.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Queries.RailCommand.Roles.Cco;

internal static class CcoEraVocabulary
{
    /// <summary>
    /// Codes that are null or unrecognised fall back to FreightRevolution instead of failing.
    /// Matching ignores case.
    /// </summary>
    public static RailroadEra ParseEra(string eraCode)
        => Enum.TryParse<RailroadEra>(eraCode, ignoreCase: true, out var era) ? era : RailroadEra.FreightRevolution;

    /// <summary>
    /// Any era without its own arm, including undefined values, gets the generic title.
    /// </summary>
    public static string RoleTitle(RailroadEra era) => era switch
    {
        RailroadEra.Genesis => "General Freight Agent",
        RailroadEra.SteamGrowth => "Traffic Manager",
        RailroadEra.ConsolidationMders => "VP Traffic",
        RailroadEra.FreightRevolution => "Chief Marketing Officer",
        _ => "Chief Commercial Officer",
    };

    // Era-flavoured default pipeline vocabulary.
    public static IReadOnlyList<(string Name, int Probability)> SeededPrograms(RailroadEra era) => era switch
    {
        RailroadEra.Genesis =>
        [
            ("Grain-elevator account drive", 40),
            ("Coal-tipple contracts", 60),
            ("Merchandise way-freight solicitation", 30),
        ],
        RailroadEra.SteamGrowth =>
        [
            ("LCL freight forwarding", 45),
            ("Refrigerator-car produce lanes", 55),
            ("Industrial-siding development", 35),
        ],
        RailroadEra.ConsolidationMders =>
        [
            ("Piggyback (TOFC) launch", 50),
            ("Unit-train coal contracts", 65),
            ("Automotive multilevel program", 40),
        ],
        _ =>
        [
            ("Q4 rate-card refresh", 70),
            ("USMCA cross-border push", 45),
            ("Intermodal lane expansion", 60),
            ("Coal-sunset replacement traffic", 35),
        ],
    };
}
