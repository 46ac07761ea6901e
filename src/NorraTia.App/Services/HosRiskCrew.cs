using System;

namespace NorraTia.App.Services;

/// <summary>An on-shift crew assignment with its computed HOS exposure.</summary>
public sealed record HosRiskCrew(
    Guid CrewAssignmentId, string CrewName, string Callsign,
    double OnDutyMinutes, string RiskLevel)
{
    /// <summary>
    /// Any RiskLevel other than exactly "Hard" or "Soft", including null, falls back to the dimmed
    /// key.
    /// </summary>
    public string Identity => $"{CrewName} · {Callsign}";
    /// <summary>
    /// Minutes are shown as hours to one decimal, e.g. 510 gives "On duty 8.5 h".
    /// </summary>
    public string OnDutyLabel => $"On duty {OnDutyMinutes / 60.0:0.#} h";

    /// <summary>Evidence-rail accent. Hard = the authoritative breach; Soft = the
    /// industry-convention certification nag. Never the word "violation".</summary>
    public string RiskBrushKey => RiskLevel switch
    {
        "Hard" => "RspStop",
        "Soft" => "RspAccent",
        _ => "RspCreamDim"
    };
}
