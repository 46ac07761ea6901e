using System.ComponentModel.DataAnnotations;

namespace NorraTia.Domain.Enums;

/// <summary>
/// Classifies the specific operational or cosmetic servicing action performed on collection assets.
/// </summary>
public enum MaintenanceType
{
    /// <summary>
    /// General exterior dusting, degreasing, and rail wheel deposit scrubbing.
    /// </summary>
    [Display(Name = "Regular Cleaning")]
    Cleaning = 0,

    /// <summary>
    /// Application of manufacturer-recommended lubricants to axle bearings and driveline gears.
    /// </summary>
    [Display(Name = "Lubrication")]
    Lubrication = 1,

    /// <summary>
    /// Truing flange geometry or replacing worn traction tire gear sets.
    /// </summary>
    [Display(Name = "Wheel Service")]
    Wheels = 2,

    /// <summary>
    /// Adjusting draft gear coupler knuckle centering mechanisms.
    /// </summary>
    [Display(Name = "Coupler Service")]
    Couplers = 3,

    /// <summary>
    /// Servicing DC/silent can-motor windings, brushes, or flywheel mesh.
    /// </summary>
    [Display(Name = "Motor Service")]
    Motor = 4,

    /// <summary>
    /// Replacing locomotive light bulbs or circuit board soldering.
    /// </summary>
    [Display(Name = "Electronics Service")]
    Electronics = 5,

    /// <summary>
    /// Firmware flashing or replacing onboard 8-pin digital decoder modules.
    /// </summary>
    [Display(Name = "Decoder Service")]
    Decoder = 6,

    /// <summary>
    /// Cleaning onboard audio speaker chambers or adjusting engine S-bell volume levels.
    /// </summary>
    [Display(Name = "Sound System Service")]
    Sound = 7,

    /// <summary>
    /// Servicing LED headlights, ditch lights, or cab illumination circuits.
    /// </summary>
    [Display(Name = "Lighting Service")]
    Lighting = 8,

    /// <summary>
    /// Post-color coat weathering, spray topcoating, or dusting with airbrush paint mediums.
    /// </summary>
    [Display(Name = "Paint/Weathering")]
    Paint = 9,

    /// <summary>
    /// Replacement of broken lift rings, jacking handles, grab irons, or antenna verticals.
    /// </summary>
    [Display(Name = "Detail Parts")]
    Details = 10,

    /// <summary>
    /// Standard visual assessment of structural load geometry and pivot stability.
    /// </summary>
    [Display(Name = "General Inspection")]
    Inspection = 11,

    /// <summary>
    /// Any miscellaneous service task not mapping to standard categories.
    /// </summary>
    [Display(Name = "Other Maintenance")]
    Other = 12,
    /// <summary>
    /// Historic equipment restoration to period-correct appearance.
    /// </summary>
    [Display(Name = "Restoration")]
    Restoration = 13,
    /// <summary>
    /// Major mechanical overhaul and component replacement.
    /// </summary>
    [Display(Name = "Major Overhaul")]
    Overhaul = 14,
    /// <summary>
    /// Scale measurement and incremental adjustment.
    /// </summary>
    [Display(Name = "Calibration")]
    Calibration = 15,
    /// <summary>
    /// Official inspection and documentation for collection accuracy.
    /// </summary>
    [Display(Name = "Certification Inspection")]
    Certification = 16,
    /// <summary>
    /// Mechanical verification ensuring structural loading and transport safety.
    /// </summary>
    [Display(Name = "Safety Check")]
    SafetyCheck = 17,
    /// <summary>
    /// Federal Railroad Administration mechanical verification.
    /// </summary>
    [Display(Name = "FRA Inspection")]
    FraInspection = 18,
    /// <summary>
    /// Pressure hull integrity verification.
    /// </summary>
    [Display(Name = "Boiler Inspection")]
    BoilerInspection = 19,
    /// <summary>
    /// Pneumatic or mechanical braking system verification.
    /// </summary>
    [Display(Name = "Brake Test")]
    BrakeTest = 20,
    /// <summary>
    /// Wheel flange measurement and tread conformity check.
    /// </summary>
    [Display(Name = "Wheel Gauging")]
    WheelGauging = 21,
    Custom = 22
}
