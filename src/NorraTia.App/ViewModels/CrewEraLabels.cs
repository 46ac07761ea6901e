/*
 * Maps railroad eras onto three crew-panel styles and supplies the panel wording for each style.
 * FromRailroadEra collapses a domain era into a CrewPanelEra, and every other method takes that
 * panel era to choose titles, section headers, the assignment label and per-status text. In each
 * switch, any panel era other than Steam or Transition gets the Modern wording.
 */
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.ViewModels;

public static class CrewEraLabels
{
    /// <summary>
    /// Steam and LateSteam both become Steam, Transition stays Transition, and every other
    /// RailroadEra value falls through to Modern.
    /// </summary>
    public static CrewPanelEra FromRailroadEra(RailroadEra era) => era switch
    {
        RailroadEra.Steam or RailroadEra.LateSteam => CrewPanelEra.Steam,
        RailroadEra.Transition => CrewPanelEra.Transition,
        _ => CrewPanelEra.Modern
    };

    public static string PanelTitle(CrewPanelEra era) => era switch
    {
        CrewPanelEra.Steam => "Crew Call Board",
        CrewPanelEra.Transition => "Dispatcher's Crew Desk",
        _ => "Crew Management"
    };

    public static string Subtitle(CrewPanelEra era) => era switch
    {
        CrewPanelEra.Steam => "Post train calls and move crew between the Extra Board and assignments.",
        CrewPanelEra.Transition => "Call crews by radio. Match engineers to trains via the dispatcher's board.",
        _ => "Assign crews to trains. Pick an available crew member, then assign them."
    };

    /// <summary>
    /// Only Steam gets its own heading here; Transition shares "Crew Roster" with Modern.
    /// </summary>
    public static string CrewSectionTitle(CrewPanelEra era) => era switch
    {
        CrewPanelEra.Steam => "Extra Board",
        _ => "Crew Roster"
    };

    public static string AssignmentsSectionTitle(CrewPanelEra era) => era switch
    {
        CrewPanelEra.Steam => "Crews Called",
        CrewPanelEra.Transition => "On Duty",
        _ => "Active Assignments"
    };

    public static string AssignedLabel(CrewPanelEra era) => era switch
    {
        CrewPanelEra.Steam => "✎ CREW CALLED",
        CrewPanelEra.Transition => "📻 ASSIGNED TO",
        _ => "👤 ASSIGNED TO"
    };

    /// <summary>
    /// The era is matched first and then the status, so Rest with Transition gives "Resting". A
    /// status outside the five listed reads "Unknown" under every era.
    /// </summary>
    public static string StatusLabel(CrewStatus status, CrewPanelEra era) => era switch
    {
        CrewPanelEra.Steam => status switch
        {
            CrewStatus.Available => "On Extra Board",
            CrewStatus.OnDuty => "Called",
            CrewStatus.OffDuty => "Off",
            CrewStatus.Rest => "On Rest",
            CrewStatus.Unavailable => "Unavailable",
            _ => "Unknown"
        },
        CrewPanelEra.Transition => status switch
        {
            CrewStatus.Available => "Standing By",
            CrewStatus.OnDuty => "On Duty",
            CrewStatus.OffDuty => "Off Duty",
            CrewStatus.Rest => "Resting",
            CrewStatus.Unavailable => "Out of Service",
            _ => "Unknown"
        },
        _ => status switch
        {
            CrewStatus.Available => "Available",
            CrewStatus.OnDuty => "On Duty",
            CrewStatus.OffDuty => "Off Duty",
            CrewStatus.Rest => "Rest",
            CrewStatus.Unavailable => "Unavailable",
            _ => "Unknown"
        }
    };
}
