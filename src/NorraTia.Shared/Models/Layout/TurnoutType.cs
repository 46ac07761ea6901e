namespace NorraTia.Shared.Models.Layout
{
    /// <summary>
    /// Only the RH, LH, WYE, DOUBLE_XOVER and DOUBLE_SLIP members change turnout geometry;
    /// SINGLE_SLIP falls back to the straight default.
    /// </summary>
    public enum TurnoutType
    {
        RH_TURNOUT,      // Right-hand turnout
        LH_TURNOUT,      // Left-hand turnout
        WYE_TURNOUT,     // Three-way turnout
        DOUBLE_XOVER,    // Double crossover
        RH_XOVER,        // Right-hand crossover
        LH_XOVER,        // Left-hand crossover
        SINGLE_SLIP,     // Single slip crossover
        DOUBLE_SLIP,     // Double slip crossover
    }
}
