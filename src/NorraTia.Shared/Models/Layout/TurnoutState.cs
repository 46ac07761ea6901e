namespace NorraTia.Shared.Models.Layout
{
    /// <summary>
    /// The values are powers of two, but a state is stored as a single value and is not combined.
    /// </summary>
    public enum TurnoutState
    {
        UNKNOWN = 0,     // Unknown state
        CLOSED = 2,      // Closed (straight through)
        THROWN = 4,      // Thrown (diverging)
        INCONSISTENT = 8 // Inconsistent state (physical switch doesn't match software)
    }
}
