/*
 * Summarises past struggle episodes and interventions, the concepts flagged as weak, the current
 * frustration score and wrong-answer run, and when struggle and intervention last occurred.
 */
namespace NorraTia.Application.Interfaces;

public class StruggleHistorySummary
{
    public int TotalEpisodes { get; set; }
    public int TotalInterventions { get; set; }
    public StruggleInterventionType MostCommonIntervention { get; set; }
    public List<string> WeakConcepts { get; set; } = new();
    public decimal CurrentFrustrationScore { get; set; }
    public int CurrentConsecutiveWrong { get; set; }
    public DateTime? LastStruggleDetectedAt { get; set; }
    public DateTime? LastInterventionAt { get; set; }
}
