namespace NorraTia.App.ViewModels;

/// <summary>Semantic token tone for a KPI tile's value color (mirrors the spec's
/// amber/cyan/red/green accents without coupling the view-model to Avalonia).</summary>
public enum YardKpiTone
{
    /// <summary>
    /// Neutral is the first member, so it is the default tone.
    /// </summary>
    Neutral,
    Good,
    Info,
    Warning,
    Critical,
}
