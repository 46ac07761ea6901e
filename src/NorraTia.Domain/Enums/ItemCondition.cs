namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Condition grade for inventory items.
    /// </summary>
    public enum ItemCondition
    {
        /// <summary>
        /// Grades worsen as values rise from Mint to Parts. Unknown is 99.
        /// </summary>
        Mint = 0,
        Excellent = 1,
        Good = 2,
        Fair = 3,
        Poor = 4,
        Parts = 5,
        Junk = 6,
        ForParts = 7,
        Broken = 8,
        GOOD = 9,
        Unknown = 99
    }
}
