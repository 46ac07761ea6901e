namespace NorraTia.Shared.Models
{
    /// <summary>
    /// Trailing comments describe the member after them, so each member's description sits above
    /// the next member.
    /// </summary>
    public enum TrackClass
    {

        Mainline,
         // Main running track
        Branch,
        
         // Secondary line
        Siding,
        
         // Parking/passing track
        Yard,
        
         // Multiple tracks
        Industrial,
        
         // Spurs and sidings
        Staging,
        
         // Temporary/hidden track
    }
}
