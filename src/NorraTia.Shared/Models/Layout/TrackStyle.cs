namespace NorraTia.Shared.Models.Layout
{
    /// <summary>
    /// Set from the layout data; GetLength still measures a straight line for every style.
    /// </summary>
    public enum TrackStyle
    {
        LINE,      // Simple straight line connection
        ARC,       // Circular arc connection
        BEZIER     // Bezier curve connection (for smooth banking, etc.)
    }
}
