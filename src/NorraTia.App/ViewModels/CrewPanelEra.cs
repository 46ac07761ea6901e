namespace NorraTia.App.ViewModels;

/// <summary>Crew Management side-rail era coloring (all-era aggregate, per-layout, "day N").</summary>
public enum CrewPanelEra
{
    /// <summary>
    /// Era tones for the crew side-rail coloring.
    /// </summary>
    Modern,
    Transition,
    Steam,
}
