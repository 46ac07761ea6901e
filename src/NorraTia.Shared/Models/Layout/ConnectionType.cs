namespace NorraTia.Shared.Models.Layout
{
    /// <summary>
    /// Values are grouped by element kind in blocks of ten, so new values should go inside their
    /// own block.
    /// </summary>
    public enum ConnectionType
    {
        NONE = 0,
        
        // Turnout connections (0-9)
        TURNOUT_A = 1,
        TURNOUT_B = 2,
        TURNOUT_C = 3,
        TURNOUT_D = 4,

        // Positionable Point connections (10-19)
        POS_POINT = 10,          // All positionable points use this one type

        // Level Crossing connections (20-29)
        LEVEL_XING_A = 20,
        LEVEL_XING_B = 21,
        LEVEL_XING_C = 22,
        LEVEL_XING_D = 23,

        // Turntable connections (30-39)
        TURNTABLE_RAY = 30,      // All rays use this one type
        
        // Other connections (40+)
        SLIP_A = 40,
        SLIP_B = 41,
        SLIP_C = 42,
        SLIP_D = 43,

    }
}
