namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Lifecycle status of a member's participation in a network broker.
    /// </summary>
    public enum MemberStatus
    {
        /// <summary>
        /// Pending is 0, so a member with no status set reads as awaiting approval.
        /// </summary>
        Pending = 0,
        Active = 1,
        Suspended = 2,
        Removed = 3
    }

    /// <summary>
    /// Control backend protocols supported by external layout hardware gateways.
    /// </summary>
    public enum LayoutConnectionType
    {
        /// <summary>
        /// None is 0, so an unset layout has no hardware connection.
        /// </summary>
        None = 0,
        Jmri = 1,
        DccPlusPlus = 2,
        Rocrail = 3,
        Z21 = 4,
        ECoS = 5
    }
}
