/*
 * Holds one episode of a simulation cycle, tied to an era and a schedule. It carries a historical
 * date, a start and end time slice, economic conditions, scores, a narrative act, JSON fields and
 * child collections of multipliers, weather, events, technologies and role challenges. Create sets
 * the identity and timing fields. SetEconomicConditions, SetContent and SetScores fill the other
 * groups afterwards, each one replacing its whole group. No method checks ranges or that
 * SliceStart comes before SliceEnd.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Domain.Entities.Simulation;

public class SimEpisode
{
    public int Id { get; private set; }

    public int EraId { get; private set; }
    public virtual SimEra Era { get; private set; }

    public int ScheduleId { get; private set; }
    public virtual SimEpisodeSchedule Schedule { get; private set; }

    public int EpisodeNumber { get; private set; }
    /// <summary>
    /// Create always sets this, so the default of 1 only applies to instances built some other way.
    /// </summary>
    public int CycleYear { get; private set; } = 1;
    public DateTime HistoricalDate { get; private set; }
    public string Title { get; private set; } = string.Empty;
    public string? Subtitle { get; private set; }
    public string? HistoricalBriefing { get; private set; }
    public string? NewspaperHeadline { get; private set; }
    public string? HistoricalPhotoUrl { get; private set; }

    public DateTime SliceStart { get; private set; }
    public DateTime SliceEnd { get; private set; }

    // Economy
    public decimal TrafficVolumeIndex { get; private set; } = 100;

    public decimal GdpGrowthRate { get; private set; }
    public decimal UnemploymentRate { get; private set; }
    public decimal InterestRate { get; private set; }
    public decimal InflationRate { get; private set; }
    /// <summary>
    /// This stays at 50 until SetEconomicConditions replaces it.
    /// </summary>
    public decimal ConsumerConfidence { get; private set; } = 50;

    // Scoring
    public decimal HistoricalSignificanceScore { get; private set; }
    public decimal RailroadImpactScore { get; private set; }
    public decimal GameplayValueScore { get; private set; }
    public bool IsLandmark { get; private set; }

    // Narrative
    public int NarrativeAct { get; private set; } = 1;

    // Structured data
    public string? CompetitionLevelsJson { get; private set; }
    public string? ActiveRegulationsJson { get; private set; }
    public string? DailyBonusesJson { get; private set; }

    // Navigation
    public virtual ICollection<SimEpisodeCommodityMultiplier> CommodityMultipliers { get; private set; } = new List<SimEpisodeCommodityMultiplier>();
    public virtual ICollection<SimEpisodeRegionalWeather> RegionalWeather { get; private set; } = new List<SimEpisodeRegionalWeather>();
    public virtual ICollection<SimEpisodeEvent> Events { get; private set; } = new List<SimEpisodeEvent>();
    public virtual ICollection<SimEpisodeTechnology> Technologies { get; private set; } = new List<SimEpisodeTechnology>();
    public virtual ICollection<SimEpisodeRoleChallenge> RoleChallenges { get; private set; } = new List<SimEpisodeRoleChallenge>();

    private SimEpisode() { }

    public static SimEpisode Create(
        int eraId,
        int scheduleId,
        int episodeNumber,
        int cycleYear,
        DateTime historicalDate,
        string title,
        DateTime sliceStart,
        DateTime sliceEnd,
        int narrativeAct = 1,
        bool isLandmark = false)
    {
        // This leaves the economy, content and score fields at their defaults, and the child
        // collections start empty.
        return new SimEpisode
        {
            EraId = eraId,
            ScheduleId = scheduleId,
            EpisodeNumber = episodeNumber,
            CycleYear = cycleYear,
            HistoricalDate = historicalDate,
            Title = title,
            SliceStart = sliceStart,
            SliceEnd = sliceEnd,
            NarrativeAct = narrativeAct,
            IsLandmark = isLandmark
        };
    }

    /// <summary>
    /// The argument order differs from the property order: consumer confidence comes fourth.
    /// Interest and inflation default to 0, so a call that omits them resets any earlier values to
    /// 0.
    /// </summary>
    public void SetEconomicConditions(
        decimal trafficVolumeIndex,
        decimal gdpGrowthRate,
        decimal unemploymentRate,
        decimal consumerConfidence,
        decimal interestRate = 0,
        decimal inflationRate = 0)
    {
        TrafficVolumeIndex = trafficVolumeIndex;
        GdpGrowthRate = gdpGrowthRate;
        UnemploymentRate = unemploymentRate;
        ConsumerConfidence = consumerConfidence;
        InterestRate = interestRate;
        InflationRate = inflationRate;
    }

    /// <summary>
    /// All four fields are replaced together, so any omitted argument clears its field. For
    /// example, SetContent(subtitle: "x") removes an existing briefing, headline and photo.
    /// </summary>
    public void SetContent(
        string? subtitle = null,
        string? historicalBriefing = null,
        string? newspaperHeadline = null,
        string? historicalPhotoUrl = null)
    {
        Subtitle = subtitle;
        HistoricalBriefing = historicalBriefing;
        NewspaperHeadline = newspaperHeadline;
        HistoricalPhotoUrl = historicalPhotoUrl;
    }

    /// <summary>
    /// All three scores are overwritten together. IsLandmark is not derived from them and keeps the
    /// value Create gave it.
    /// </summary>
    public void SetScores(decimal historicalSignificance, decimal railroadImpact, decimal gameplayValue)
    {
        HistoricalSignificanceScore = historicalSignificance;
        RailroadImpactScore = railroadImpact;
        GameplayValueScore = gameplayValue;
    }
}
