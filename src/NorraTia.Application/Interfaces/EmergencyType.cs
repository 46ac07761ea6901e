namespace NorraTia.Application.Interfaces;

/// <summary>
/// Type of emergency event.
/// </summary>
public enum EmergencyType
{
    /// <summary>Train derailment.</summary>
    Derailment,
    
    /// <summary>Hot box detector alert.</summary>
    HotBox,
    
    /// <summary>Signal failure.</summary>
    SignalFailure,
    
    /// <summary>Track defect or obstruction.</summary>
    TrackDefect,
    
    /// <summary>Crossing collision.</summary>
    GradeCrossingAccident,
    
    /// <summary>Hazmat spill.</summary>
    HazmatSpill,
    
    /// <summary>Broken rail.</summary>
    BrokenRail,
    
    /// <summary>Slide or washout.</summary>
    SlideOrWashout,
    
    /// <summary>Equipment failure.</summary>
    EquipmentFailure,
    
    /// <summary>Crew emergency.</summary>
    CrewEmergency,
    
    /// <summary>Trespasser on track.</summary>
    TrespasserOnTrack
}
