namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Icon categories for the layout property timeline track bounds.
    /// </summary>
    public enum MarkerType
    {
        /// <summary>
        /// Starts at 1, so 0 matches no marker.
        /// </summary>
        Stop = 1,
        Brake = 2,
        Speed = 3,
        Action = 4,
        Entry = 5,
        Exit = 6,
        Platform = 7,
        Signal = 8,
        StopMarker = 9,
        SpeedLimit = 10,
        PlatformCenter = 11,
        ActionTrigger = 12
    }
}
