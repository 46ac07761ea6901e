/*
 * Schedules one cycle year of an era against real calendar time and owns the episodes that belong
 * to that cycle. Create derives the end date and the initial active flag from its inputs. Activate
 * and Deactivate only toggle IsActive and leave the dates untouched.
 */
namespace NorraTia.Domain.Entities.Simulation;

public class SimEpisodeSchedule
{
    public int Id { get; private set; }
    public int EraId { get; private set; }
    public virtual SimEra Era { get; private set; } = null!;
    public int CycleYear { get; private set; } = 1;
    public DateTime RealStartDate { get; private set; }
    public DateTime RealEndDate { get; private set; }
    public bool IsActive { get; private set; }
    public string CuratedBy { get; private set; } = "ContentTeam";
    public string? Notes { get; private set; }

    public virtual ICollection<SimEpisode> Episodes { get; private set; } = new List<SimEpisode>();

    private SimEpisodeSchedule() { }

    public static SimEpisodeSchedule Create(int eraId, int cycleYear, DateTime realStartDate, string curatedBy = "ContentTeam", string? notes = null)
    {
        // RealEndDate is always 365 days after the start, so a span that covers a leap day ends
        // one calendar day before the anniversary. Only cycle year 1 starts active; later years
        // need Activate.
        return new SimEpisodeSchedule
        {
            EraId = eraId,
            CycleYear = cycleYear,
            RealStartDate = realStartDate,
            RealEndDate = realStartDate.AddDays(365),
            IsActive = cycleYear == 1,
            CuratedBy = curatedBy,
            Notes = notes
        };
    }

    public void Activate() => IsActive = true;
    public void Deactivate() => IsActive = false;
}
