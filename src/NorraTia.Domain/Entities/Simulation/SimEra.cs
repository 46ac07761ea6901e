/*
 * Defines a historical era, its span in days, and its place in a cycle of episodes that repeats
 * each cycle year. Create computes the span from the two dates. AdvanceEpisode and
 * SetCurrentEpisode move the current episode and cycle year, keeping the episode number within 1
 * to EpisodesPerCycle.
 */
namespace NorraTia.Domain.Entities.Simulation;

public class SimEra
{
    public int Id { get; private set; }
    public string Code { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public DateTime HistoricalStart { get; private set; }
    public DateTime HistoricalEnd { get; private set; }
    public int TotalHistoricalDays { get; private set; }
    public int EpisodesPerCycle { get; private set; } = 365;
    public int SliceWidthDays { get; private set; }
    public int CurrentCycleYear { get; private set; } = 1;
    public int CurrentEpisodeNumber { get; private set; } = 1;
    public int SortOrder { get; private set; }
    public bool IsActive { get; private set; } = true;

    public int OperationsClockRatio { get; private set; } = 6;

    public string? Themes { get; private set; }

    public virtual ICollection<SimEpisode> Episodes { get; private set; } = new List<SimEpisode>();
    public virtual ICollection<SimEpisodeSchedule> Schedules { get; private set; } = new List<SimEpisodeSchedule>();
    public virtual SimEraWorldState? WorldState { get; private set; }

    private SimEra() { }

    public static SimEra Create(string code, string name, DateTime historicalStart, DateTime historicalEnd, int sliceWidthDays, int sortOrder, string? themes = null)
    {
        // TotalDays is truncated toward zero, so a span of 364.9 days stores 364; an end before
        // the start gives a negative count.
        var totalDays = (int)(historicalEnd - historicalStart).TotalDays;
        return new SimEra
        {
            Code = code,
            Name = name,
            HistoricalStart = historicalStart,
            HistoricalEnd = historicalEnd,
            TotalHistoricalDays = totalDays,
            SliceWidthDays = sliceWidthDays,
            SortOrder = sortOrder,
            Themes = themes
        };
    }

    public void AdvanceEpisode()
    {
        // With the default 365 episodes, episode 365 wraps to 1 and bumps the cycle year, so
        // episode 365 of year 1 becomes episode 1 of year 2. Any number above the limit also wraps
        // to 1.
        CurrentEpisodeNumber = CurrentEpisodeNumber >= EpisodesPerCycle ? 1 : CurrentEpisodeNumber + 1;
        if (CurrentEpisodeNumber == 1)
        {
            CurrentCycleYear++;
        }
    }

    public void SetCurrentEpisode(int episodeNumber, int cycleYear)
    {
        // Out-of-range input is clamped: 400 becomes 365 and 0 becomes 1, and a cycle year below 1
        // becomes 1. Math.Clamp throws if EpisodesPerCycle is below 1.
        CurrentEpisodeNumber = Math.Clamp(episodeNumber, 1, EpisodesPerCycle);
        CurrentCycleYear = Math.Max(1, cycleYear);
    }
}
