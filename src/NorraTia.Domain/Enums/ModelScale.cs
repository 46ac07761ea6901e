namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Railroad model scales with standard scale ratio denominators.
    /// </summary>
    public enum ModelScale
    {
        /// <summary>
        /// Values are identifiers, not ratios. The trailing comments give the ratio, e.g. HO is 2
        /// for 1:87.
        /// </summary>
        Z = 0,      // 1:220
        N = 1,      // 1:160
        HO = 2,     // 1:87
        S = 3,      // 1:64
        O = 4,      // 1:48
        G = 5,      // 1:24
        TT = 6,     // 1:120
        OO = 7,     // 1:76
        Other = 99
    }
}
