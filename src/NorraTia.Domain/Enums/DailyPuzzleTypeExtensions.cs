/*
 * Maps each DailyPuzzleType to its presentation data through five independent switch expressions:
 * a category, a railroad role title, a display name, a one-line description, and a Font Awesome
 * icon class paired with a color class. Seventeen named types are covered, and every switch has a
 * discard arm, so no value throws. An unlisted value gets Switching as its category, "Railroader"
 * as its role, its own ToString text as display name, a generic description and a gamepad icon.
 * IsTrackBased is the only member that builds on another, so regrouping a type in GetCategory also
 * changes whether it counts as track-based.
 */
namespace NorraTia.Domain.Enums;

/// <summary>
/// Extension methods for <see cref="DailyPuzzleType"/> providing role name,
/// display name, description, category grouping, and visual identity data.
/// Each puzzle type represents a distinct railroad management position/role.
/// </summary>
public static class DailyPuzzleTypeExtensions
{
    /// <summary>
    /// Gets the category grouping for the puzzle type.
    /// </summary>
    public static PuzzleCategory GetCategory(this DailyPuzzleType type) => type switch
    {
        DailyPuzzleType.Timesaver or
        DailyPuzzleType.TimesaverDuo or
        DailyPuzzleType.InglenookSidings or
        DailyPuzzleType.SwitchmansNightmare => PuzzleCategory.Switching,

        DailyPuzzleType.IndustrySwitching or
        DailyPuzzleType.ClassificationYard or
        DailyPuzzleType.MeetAndPass => PuzzleCategory.Operations,

        DailyPuzzleType.CrewAssignment or
        DailyPuzzleType.PowerAssignment or
        DailyPuzzleType.YardFlow => PuzzleCategory.Management,

        DailyPuzzleType.DivisionBudget or
        DailyPuzzleType.NetworkSchedule => PuzzleCategory.Leadership,

        DailyPuzzleType.FleetPlanning or
        DailyPuzzleType.CapacityPlanning or
        DailyPuzzleType.CapitalAllocation or
        DailyPuzzleType.RouteStrategy or
        DailyPuzzleType.RailroadEmpire => PuzzleCategory.Executive,

        _ => PuzzleCategory.Switching
    };

    /// <summary>
    /// Gets the railroad role/position name for the puzzle type.
    /// </summary>
    public static string GetRoleName(this DailyPuzzleType type) => type switch
    {
        DailyPuzzleType.Timesaver => "Engineer",
        DailyPuzzleType.TimesaverDuo => "Engineer (Co-op)",
        DailyPuzzleType.InglenookSidings => "Engineer",
        DailyPuzzleType.SwitchmansNightmare => "Brakeman",
        DailyPuzzleType.IndustrySwitching => "Conductor",
        DailyPuzzleType.ClassificationYard => "Yardmaster",
        DailyPuzzleType.MeetAndPass => "Dispatcher",
        DailyPuzzleType.CrewAssignment => "Trainmaster",
        DailyPuzzleType.PowerAssignment => "Road Foreman",
        DailyPuzzleType.YardFlow => "Terminal Superintendent",
        DailyPuzzleType.DivisionBudget => "Division Superintendent",
        DailyPuzzleType.NetworkSchedule => "General Manager",
        DailyPuzzleType.FleetPlanning => "VP Mechanical",
        DailyPuzzleType.CapacityPlanning => "VP Operations",
        DailyPuzzleType.CapitalAllocation => "CFO",
        DailyPuzzleType.RouteStrategy => "COO",
        DailyPuzzleType.RailroadEmpire => "CEO",
        _ => "Railroader"
    };

    /// <summary>
    /// Gets the display name for the puzzle type (human-readable).
    /// </summary>
    public static string GetDisplayName(this DailyPuzzleType type) => type switch
    {
        DailyPuzzleType.Timesaver => "Timesaver",
        DailyPuzzleType.TimesaverDuo => "Timesaver Duo",
        DailyPuzzleType.InglenookSidings => "Inglenook Sidings",
        DailyPuzzleType.SwitchmansNightmare => "Switchman's Nightmare",
        DailyPuzzleType.IndustrySwitching => "Industry Switching",
        DailyPuzzleType.ClassificationYard => "Classification Yard",
        DailyPuzzleType.MeetAndPass => "Meet & Pass",
        DailyPuzzleType.CrewAssignment => "Crew Assignment",
        DailyPuzzleType.PowerAssignment => "Power Assignment",
        DailyPuzzleType.YardFlow => "Yard Flow",
        DailyPuzzleType.DivisionBudget => "Division Budget",
        DailyPuzzleType.NetworkSchedule => "Network Schedule",
        DailyPuzzleType.FleetPlanning => "Fleet Planning",
        DailyPuzzleType.CapacityPlanning => "Capacity Planning",
        DailyPuzzleType.CapitalAllocation => "Capital Allocation",
        DailyPuzzleType.RouteStrategy => "Route Strategy",
        DailyPuzzleType.RailroadEmpire => "Railroad Empire",
        _ => type.ToString()
    };

    /// <summary>
    /// Gets the description for the puzzle type.
    /// </summary>
    public static string GetDescription(this DailyPuzzleType type) => type switch
    {
        DailyPuzzleType.Timesaver => "John Allen's classic 1972 puzzle — rearrange cars against the clock!",
        DailyPuzzleType.TimesaverDuo => "Two coupled Timesaver boards — cooperative 2-player puzzle!",
        DailyPuzzleType.InglenookSidings => "Alan Wright's 1978 British classic — form a 5-wagon train from 8!",
        DailyPuzzleType.SwitchmansNightmare => "Complex switching with track restrictions — low bridges, weight limits!",
        DailyPuzzleType.IndustrySwitching => "Deliver and pick up cars along a branch line with multiple industries",
        DailyPuzzleType.ClassificationYard => "Sort incoming freight cars by destination to the correct tracks",
        DailyPuzzleType.MeetAndPass => "Route two trains safely past each other on single track",
        DailyPuzzleType.CrewAssignment => "Assign crews to trains — balance hours-of-service, qualifications & cost",
        DailyPuzzleType.PowerAssignment => "Assign locomotives to trains — optimize HP/ton and fuel efficiency",
        DailyPuzzleType.YardFlow => "Sequence trains through a terminal within time windows",
        DailyPuzzleType.DivisionBudget => "Allocate your division budget — random events will test your reserves",
        DailyPuzzleType.NetworkSchedule => "Schedule trains across a division network without conflicts",
        DailyPuzzleType.FleetPlanning => "Plan a 5-year locomotive fleet strategy with market uncertainty",
        DailyPuzzleType.CapacityPlanning => "Identify bottlenecks and invest in infrastructure for maximum ROI",
        DailyPuzzleType.CapitalAllocation => "Allocate quarterly capital across competing VP proposals",
        DailyPuzzleType.RouteStrategy => "Respond to competitor moves — counter-bid, partner, or cede market",
        DailyPuzzleType.RailroadEmpire => "Run the railroad — pricing, labor, regulation & M&A in one turn",
        _ => "Solve the railroad operations puzzle"
    };

    /// <summary>
    /// Gets the Font Awesome icon CSS for the puzzle type.
    /// </summary>
    public static string GetIconCss(this DailyPuzzleType type) => type switch
    {
        DailyPuzzleType.Timesaver => "fas fa-stopwatch text-status-warning",
        DailyPuzzleType.TimesaverDuo => "fas fa-users text-brand-primary",
        DailyPuzzleType.InglenookSidings => "fas fa-flag text-status-error",
        DailyPuzzleType.SwitchmansNightmare => "fas fa-skull-crossbones text-purple-400",
        DailyPuzzleType.IndustrySwitching => "fas fa-industry text-amber-400",
        DailyPuzzleType.ClassificationYard => "fas fa-sort-amount-down text-blue-400",
        DailyPuzzleType.MeetAndPass => "fas fa-exchange-alt text-emerald-400",
        DailyPuzzleType.CrewAssignment => "fas fa-hard-hat text-orange-400",
        DailyPuzzleType.PowerAssignment => "fas fa-bolt text-yellow-400",
        DailyPuzzleType.YardFlow => "fas fa-project-diagram text-cyan-400",
        DailyPuzzleType.DivisionBudget => "fas fa-calculator text-green-400",
        DailyPuzzleType.NetworkSchedule => "fas fa-calendar-alt text-indigo-400",
        DailyPuzzleType.FleetPlanning => "fas fa-cogs text-slate-400",
        DailyPuzzleType.CapacityPlanning => "fas fa-chart-line text-rose-400",
        DailyPuzzleType.CapitalAllocation => "fas fa-coins text-amber-300",
        DailyPuzzleType.RouteStrategy => "fas fa-chess text-violet-400",
        DailyPuzzleType.RailroadEmpire => "fas fa-crown text-yellow-300",
        _ => "fas fa-gamepad text-purple-400"
    };

    /// <summary>
    /// Gets whether this puzzle type uses track-based gameplay (Switching or Operations).
    /// </summary>
    public static bool IsTrackBased(this DailyPuzzleType type)
    {
        // The category is computed once and tested twice. Switching holds Timesaver, TimesaverDuo,
        // InglenookSidings and SwitchmansNightmare, and Operations holds IndustrySwitching,
        // ClassificationYard and MeetAndPass. Any value GetCategory does not list, including a
        // cast integer with no named member, falls to Switching and therefore reads as
        // track-based.
        var category = type.GetCategory();
        // Only Switching and Operations return true, so seven of the seventeen named types are
        // track-based; the three Management, two Leadership and five Executive types all return
        // false. For example, MeetAndPass maps to Operations and yields true, while CrewAssignment
        // maps to Management and yields false.
        return category == PuzzleCategory.Switching || category == PuzzleCategory.Operations;
    }
}
