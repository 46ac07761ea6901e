/*
 * Builds one in-memory simulation episode for the current UTC day out of a snapshot of economic,
 * labor, energy and weather readings supplied at construction. Generate calls a series of private
 * builders, each reading that shared snapshot on its own, and packs their results into a single
 * EpisodeDetail with id 0 and era 4, then logs a one-line summary. The traffic index, commodity
 * multipliers, events, role challenges, headline and briefing all come from fixed thresholds and
 * linear formulas over the snapshot, with month and weekday lookup tables adding calendar shaping.
 * Nothing here writes back to the snapshot, so the builders do not depend on call order.
 */
using NorraTia.Application.DTOs.Simulation;
using NorraTia.Application.Interfaces;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Generates synthetic today EpisodeDetail for Era 4 (Current) from live data.
/// </summary>
public sealed class CurrentEraEpisodeGenerator
{
    /// <summary>
    /// The only data source for every builder. Its weather list may be empty, so each place that
    /// averages it first checks Count, because Enumerable.Average throws InvalidOperationException
    /// on an empty sequence.
    /// </summary>
    private readonly LiveDataFeedSnapshot _snapshot;
    private readonly ILogger _logger;

    /// <summary>
    /// Stores both references without checks, so a null snapshot only fails later, as a
    /// NullReferenceException inside Generate.
    /// </summary>
    public CurrentEraEpisodeGenerator(LiveDataFeedSnapshot snapshot, ILogger logger)
    {
        _snapshot = snapshot;
        _logger = logger;
    }

    /// <summary>
    /// Runs the builders once and assembles their output. The same snapshot always gives the same
    /// result for a given UTC day, apart from the weekday and month factors read from the clock.
    /// </summary>
    public EpisodeDetail Generate()
    {
        // Truncating to midnight UTC makes the episode number the day of the year, 1 to 365, or
        // 366 in a leap year. It repeats every year, so the first of February is always episode
        // 32.
        var date = DateTime.UtcNow.Date;
        var episodeNumber = date.DayOfYear;
        // The economic and commodity builders read DateTime.UtcNow again for month and weekday
        // instead of taking this date, so their calendar factors come from a separate clock read.
        var economics = GenerateEconomicSnapshot();
        var multipliers = GenerateCommodityMultipliers();
        var weather = GenerateWeatherData();
        var events = GenerateEvents();
        var technologies = GenerateTechnologies();
        var roleChallenges = GenerateRoleChallenges();
        // The headline is computed once and reused for both Subtitle and NewspaperHeadline, so the
        // two always match.
        var headline = GenerateHeadline();

        // EpisodeId 0 marks an episode that exists only in memory. Title, NarrativeAct and
        // IsLandmark derive from the truncated date rather than from the snapshot.
        var episode = new EpisodeDetail
        {
            EpisodeId = 0, // synthetic — not persisted
            EraId = 4,
            EraCode = "CURRENT",
            EraName = "Current Era",
            EpisodeNumber = episodeNumber,
            CycleYear = date.Year,
            HistoricalDate = date,
            Title = GenerateTitle(date),
            Subtitle = headline,
            HistoricalBriefing = GenerateBriefing(),
            NewspaperHeadline = headline,
            HistoricalPhotoUrl = null,
            NarrativeAct = GetNarrativeAct(date),
            IsLandmark = IsLandmarkDay(date),
            Economics = economics,
            CommodityMultipliers = multipliers,
            Weather = weather,
            Events = events,
            Technologies = technologies,
            RoleChallenges = roleChallenges
        };

        // Structured logging placeholders; the traffic index is written with two decimals even
        // though it is stored rounded to three.
        _logger.LogInformation(
            "Generated Current Era episode #{EpisodeNumber} for {Date}: " +
            "traffic={TrafficIndex:F2}, weather={WeatherRegions} regions",
            episodeNumber,
            date.ToString("yyyy-MM-dd"),
            economics.TrafficVolumeIndex,
            weather.Count);

        return episode;
    }

    // ══════════════════════════════════════════════════════════════
    //  ECONOMIC SNAPSHOT
    // ══════════════════════════════════════════════════════════════

    private EpisodeEconomicSnapshot GenerateEconomicSnapshot()
    {
        // Economics and labor are read directly, with no null guard, so both sub-objects must be
        // present.
        var economics = _snapshot.Economics;
        var labor = _snapshot.Labor;

        // Base traffic index from GDP growth: 2.0% = 1.0 baseline
        var baseIndex = 1.0m;
        // Worked example: GDP 3.0, confidence 110, production 102 and unemployment 5.0 give 1.0 +
        // 0.03 + 0.01 + 0.004 − 0.02 = 1.024 after all four adjustments.
        baseIndex += (economics.GdpGrowthRate - 2.0m) * 0.03m; // ±3% per 1% GDP deviation
        baseIndex += (economics.ConsumerConfidenceIndex - 100m) * 0.001m; // ±10% for ±100 confidence
        baseIndex += (economics.IndustrialProductionIndex - 100m) * 0.002m; // ±20% for ±100 production
        baseIndex -= (labor.UnemploymentRate - 4.0m) * 0.02m; // -2% per 1% unemployment above 4%

        // Apply seasonal and day-of-week modulation
        baseIndex *= GetSeasonalMultiplier(DateTime.UtcNow.Month);
        // Continuing the example on an October Tuesday: 1.024 × 1.08 × 1.03 ≈ 1.139. The weekday
        // and seasonal factors compound multiplicatively rather than adding.
        baseIndex *= GetDayOfWeekMultiplier(DateTime.UtcNow.DayOfWeek);

        // Weather impact averaged across weather points
        if (_snapshot.Weather.Count > 0)
        {
            // An unweighted mean over regions; impacts of 1.0 and 0.7 average to 0.85, taking the
            // example to about 0.968. With no weather entries the index is left unscaled.
            var avgWeatherImpact = _snapshot.Weather.Average(w => w.TrafficImpactMultiplier);
            baseIndex *= avgWeatherImpact;
        }

        // The clamp keeps the stored index inside 0.40–1.60 however extreme the inputs, and
        // rounding then fixes it to three decimals. The other fields are copied from the snapshot
        // unchanged.
        var clampedIndex = Math.Clamp(baseIndex, 0.40m, 1.60m);

        return new EpisodeEconomicSnapshot
        {
            TrafficVolumeIndex = Math.Round(clampedIndex, 3),
            GdpGrowthRate = economics.GdpGrowthRate,
            UnemploymentRate = labor.UnemploymentRate,
            ConsumerConfidence = economics.ConsumerConfidenceIndex,
            InterestRate = economics.FederalFundsRate,
            InflationRate = economics.InflationRate
        };
    }

    // ══════════════════════════════════════════════════════════════
    //  COMMODITY MULTIPLIERS
    // ══════════════════════════════════════════════════════════════

    private IReadOnlyList<EpisodeCommodityMultiplierDto> GenerateCommodityMultipliers()
    {
        // The list always holds the same nine commodities in a fixed order. Each one clamps its
        // volume multiplier to its own range, while price multipliers are mostly fixed at 1.00.
        var energy = _snapshot.Energy;
        var result = new List<EpisodeCommodityMultiplierDto>();

        // Coal: affected by natural gas prices
        var coalMultiplier = 1.0m + (energy.NaturalGasPriceUsd - 3.0m) * 0.1m;
        // With gas at 5.0 the multiplier is 1.0 + 2.0 × 0.1 = 1.2, and gas at 8.0 reaches the 1.5
        // ceiling. The price multiplier is the coal production index over 100 and is not clamped.
        // Reason stays null for gas prices from 2.0 to 4.0 inclusive.
        coalMultiplier = Math.Clamp(coalMultiplier, 0.5m, 1.5m);
        result.Add(new EpisodeCommodityMultiplierDto
        {
            CommodityCode = "COAL",
            VolumeMultiplier = Math.Round(coalMultiplier, 2),
            PriceMultiplier = Math.Round(energy.CoalProductionIndex / 100m, 2),
            Reason = energy.NaturalGasPriceUsd > 4.0m ? "High natural gas prices boost coal demand" : 
                     energy.NaturalGasPriceUsd < 2.0m ? "Low natural gas prices reduce coal demand" : null
        });

        // Oil: affected by crude prices
        var oilMultiplier = energy.CrudeOilPriceUsd / 75.0m;
        // Crude at 90 gives 1.2, and crude at 150 hits the 1.5 cap. The price multiplier
        // recomputes the ratio without the clamp, so at 150 volume reads 1.5 while price reads
        // 2.0. The reason threshold here is 90, not the 95 used for events.
        oilMultiplier = Math.Clamp(oilMultiplier, 0.6m, 1.5m);
        result.Add(new EpisodeCommodityMultiplierDto
        {
            CommodityCode = "OIL",
            VolumeMultiplier = Math.Round(oilMultiplier, 2),
            PriceMultiplier = Math.Round(energy.CrudeOilPriceUsd / 75.0m, 2),
            Reason = energy.CrudeOilPriceUsd > 90 ? "High crude oil prices" : null
        });

        // Chemicals: intermediate products from oil, tracks oil volume
        var chemicalsMultiplier = oilMultiplier * 0.9m + 0.1m;
        // Chemicals are derived from the already clamped oil value, so oil's 0.6–1.5 range maps to
        // 0.64–1.45 before this narrower clamp. Oil at 1.2 gives 1.18 here, and a price multiplier
        // of 0.8 × 1.2 + 0.2 = 1.16.
        chemicalsMultiplier = Math.Clamp(chemicalsMultiplier, 0.7m, 1.3m);
        result.Add(new EpisodeCommodityMultiplierDto
        {
            CommodityCode = "CHEMICALS",
            VolumeMultiplier = Math.Round(chemicalsMultiplier, 2),
            PriceMultiplier = Math.Round(oilMultiplier * 0.8m + 0.2m, 2),
            Reason = null
        });

        // Grain: seasonal
        var grainMultiplier = GetGrainSeasonalMultiplier(DateTime.UtcNow.Month);
        // Grain volume comes only from the month table, with no clamp. Its table values exceed 1.1
        // only in September to November, which are therefore the only months that carry the
        // harvest reason.
        result.Add(new EpisodeCommodityMultiplierDto
        {
            CommodityCode = "GRAIN",
            VolumeMultiplier = Math.Round(grainMultiplier, 2),
            PriceMultiplier = 1.00m,
            Reason = grainMultiplier > 1.1m ? "Harvest season" : null
        });

        // Intermodal: tied to consumer spending
        var intermodalMultiplier = 1.0m + (_snapshot.Economics.ConsumerConfidenceIndex - 100m) * 0.003m
                                 + (_snapshot.Economics.GdpGrowthRate - 2.0m) * 0.05m;
        // Confidence 110 and GDP 3.0 give 1.0 + 0.03 + 0.05 = 1.08. Merchandise is later derived
        // from this clamped value.
        intermodalMultiplier = Math.Clamp(intermodalMultiplier, 0.6m, 1.5m);
        result.Add(new EpisodeCommodityMultiplierDto
        {
            CommodityCode = "INTERMODAL",
            VolumeMultiplier = Math.Round(intermodalMultiplier, 2),
            PriceMultiplier = 1.00m,
            Reason = intermodalMultiplier > 1.1m ? "Strong consumer spending" : null
        });

        // Automobiles: interest rate sensitive
        var autoMultiplier = 1.0m + (_snapshot.Economics.ConsumerConfidenceIndex - 100m) * 0.004m
                           - (_snapshot.Economics.FederalFundsRate - 4.0m) * 0.03m;
        // Confidence 110 and a funds rate of 5.0 give 1.0 + 0.04 − 0.03 = 1.01. The reason depends
        // on the rate exceeding 6.0, not on the resulting multiplier.
        autoMultiplier = Math.Clamp(autoMultiplier, 0.5m, 1.4m);
        result.Add(new EpisodeCommodityMultiplierDto
        {
            CommodityCode = "AUTOMOBILES",
            VolumeMultiplier = Math.Round(autoMultiplier, 2),
            PriceMultiplier = 1.00m,
            Reason = _snapshot.Economics.FederalFundsRate > 6.0m ? "High interest rates dampen auto demand" : null
        });

        // Lumber: housing starts proxy
        var lumberMultiplier = 1.0m - (_snapshot.Economics.FederalFundsRate - 4.0m) * 0.04m
                              + (_snapshot.Economics.GdpGrowthRate - 2.0m) * 0.03m;
        // A funds rate of 5.0 and GDP of 3.0 give 1.0 − 0.04 + 0.03 = 0.99. Rates weigh slightly
        // more than growth here.
        lumberMultiplier = Math.Clamp(lumberMultiplier, 0.4m, 1.4m);
        result.Add(new EpisodeCommodityMultiplierDto
        {
            CommodityCode = "LUMBER",
            VolumeMultiplier = Math.Round(lumberMultiplier, 2),
            PriceMultiplier = 1.00m,
            Reason = _snapshot.Economics.FederalFundsRate > 6.0m ? "High rates slow housing construction" : null
        });

        // Ore: steel production proxy
        var oreMultiplier = Math.Clamp(_snapshot.Economics.IndustrialProductionIndex / 100m, 0.6m, 1.4m);
        // A production index of 102 gives 1.02. The reason appears only above 105, even though the
        // multiplier already rises above 1.0 at 100.
        result.Add(new EpisodeCommodityMultiplierDto
        {
            CommodityCode = "ORE",
            VolumeMultiplier = Math.Round(oreMultiplier, 2),
            PriceMultiplier = 1.00m,
            Reason = _snapshot.Economics.IndustrialProductionIndex > 105 ? "Strong industrial production" : null
        });

        // Merchandise: general freight
        var merchandiseMultiplier = Math.Clamp(
            (intermodalMultiplier * 0.95m + 0.05m),
            0.7m, 1.3m);
        // The value comes from the clamped intermodal multiplier: 1.08 × 0.95 + 0.05 = 1.076,
        // which rounds to 1.08. The 0.7–1.3 clamp trims the ends of intermodal's 0.6–1.5 range.
        result.Add(new EpisodeCommodityMultiplierDto
        {
            CommodityCode = "MERCHANDISE",
            VolumeMultiplier = Math.Round(merchandiseMultiplier, 2),
            PriceMultiplier = 1.00m,
            Reason = null
        });

        return result;
    }

    // ══════════════════════════════════════════════════════════════
    //  WEATHER DATA
    // ══════════════════════════════════════════════════════════════

    private IReadOnlyList<EpisodeWeatherDto> GenerateWeatherData()
    {
        // Copies each weather reading one-to-one in snapshot order. Wind speed is not carried over
        // and appears only in event descriptions.
        return _snapshot.Weather.Select(w => new EpisodeWeatherDto
        {
            Region = w.RegionCode,
            TemperatureFahrenheit = w.TemperatureFahrenheit,
            Precipitation = w.Precipitation,
            Severity = w.Severity,
            TrafficImpactMultiplier = w.TrafficImpactMultiplier,
            Description = w.Description
        }).ToList();
    }

    // ══════════════════════════════════════════════════════════════
    //  EVENTS
    // ══════════════════════════════════════════════════════════════

    private IReadOnlyList<EpisodeEventDto> GenerateEvents()
    {
        // May return an empty list. Events are appended in a fixed order: weather, fuel, labor,
        // inflation.
        var events = new List<EpisodeEventDto>();

        // Weather-related events
        foreach (var weather in _snapshot.Weather.Where(w => w.Severity is "Warning" or "Extreme"))
        {
            // Severity is matched by exact, case-sensitive string, and any other label produces no
            // event. The P0 format prints the multiplier as a whole-number percentage under the
            // current culture, so 0.7 reads as about 70 percent.
            events.Add(new EpisodeEventDto
            {
                EventType = "Weather",
                Title = $"Severe Weather Alert: {weather.RegionCode}",
                Description = $"{weather.Description} — {weather.Precipitation}, {weather.TemperatureFahrenheit}°F, winds {weather.WindSpeedMph} mph",
                ImpactSeverity = weather.Severity == "Extreme" ? 0.9m : 0.6m,
                AffectedRegion = weather.RegionCode,
                AffectedCommodity = null,
                ImpactMechanic = $"Traffic reduced to {weather.TrafficImpactMultiplier:P0} capacity"
            });
        }

        // Fuel price events
        if (_snapshot.Energy.CrudeOilPriceUsd > 95m)
        {
            // The bounds are exclusive and the branches use else-if, so at most one fuel event is
            // added. Crude from 50 to 95 inclusive adds none.
            events.Add(new EpisodeEventDto
            {
                EventType = "Economic",
                Title = "Oil Price Surge",
                Description = $"Crude oil at ${_snapshot.Energy.CrudeOilPriceUsd:F2}/barrel — elevated fuel costs",
                ImpactSeverity = 0.5m,
                AffectedRegion = null,
                AffectedCommodity = "OIL",
                ImpactMechanic = "Increased operating costs, potential fuel surcharges"
            });
        }
        else if (_snapshot.Energy.CrudeOilPriceUsd < 50m)
        {
            events.Add(new EpisodeEventDto
            {
                EventType = "Economic",
                Title = "Oil Price Decline",
                Description = $"Crude oil at ${_snapshot.Energy.CrudeOilPriceUsd:F2}/barrel — reduced fuel costs",
                ImpactSeverity = 0.3m,
                AffectedRegion = null,
                AffectedCommodity = "OIL",
                ImpactMechanic = "Lower operating costs, reduced petroleum traffic"
            });
        }

        // Economic events
        if (_snapshot.Labor.UnemploymentRate > 5.5m)
        {
            // The same pattern as fuel applies: unemployment from 3.5 to 5.5 inclusive adds no
            // labor event, and at most one labor event can be added.
            events.Add(new EpisodeEventDto
            {
                EventType = "Labor",
                Title = "Economic Slowdown",
                Description = $"Unemployment at {_snapshot.Labor.UnemploymentRate:F1}% — hiring available but demand weak",
                ImpactSeverity = 0.5m,
                AffectedRegion = null,
                AffectedCommodity = null,
                ImpactMechanic = "Reduced traffic volumes across commodities"
            });
        }
        else if (_snapshot.Labor.UnemploymentRate < 3.5m)
        {
            events.Add(new EpisodeEventDto
            {
                EventType = "Labor",
                Title = "Tight Labor Market",
                Description = $"Unemployment at {_snapshot.Labor.UnemploymentRate:F1}% — crew shortages possible",
                ImpactSeverity = 0.4m,
                AffectedRegion = null,
                AffectedCommodity = null,
                ImpactMechanic = "Potential crew availability constraints"
            });
        }

        // Inflation events
        if (_snapshot.Economics.InflationRate > 5.0m)
        {
            // Above 5.0 percent only. The 4.0 threshold used by the CEO challenge is lower, so
            // inflation of 4.5 triggers that challenge but no event.
            events.Add(new EpisodeEventDto
            {
                EventType = "Economic",
                Title = "High Inflation Environment",
                Description = $"CPI inflation at {_snapshot.Economics.InflationRate:F1}% — rising input costs",
                ImpactSeverity = 0.4m,
                AffectedRegion = null,
                AffectedCommodity = null,
                ImpactMechanic = "Higher operating costs across the board"
            });
        }

        return events;
    }

    // ══════════════════════════════════════════════════════════════
    //  TECHNOLOGIES
    // ══════════════════════════════════════════════════════════════

    private static IReadOnlyList<EpisodeTechnologyDto> GenerateTechnologies()
    {
        // Era 4 technologies — always available in Current Era
        return new List<EpisodeTechnologyDto>
        {
            new() { Category = "Traction", TechnologyKey = "DIESEL_ELECTRIC", DisplayName = "Diesel-Electric Locomotives", IsAvailable = true, IsNewThisEpisode = false },
            new() { Category = "Traction", TechnologyKey = "AC_TRACTION", DisplayName = "AC Traction Motors", IsAvailable = true, IsNewThisEpisode = false },
            new() { Category = "Traction", TechnologyKey = "DISTRIBUTED_POWER", DisplayName = "Distributed Power (DPU)", IsAvailable = true, IsNewThisEpisode = false },
            new() { Category = "Signaling", TechnologyKey = "PTC", DisplayName = "Positive Train Control", IsAvailable = true, IsNewThisEpisode = false },
            new() { Category = "Signaling", TechnologyKey = "CTC", DisplayName = "Centralized Traffic Control", IsAvailable = true, IsNewThisEpisode = false },
            new() { Category = "Operations", TechnologyKey = "PRECISION_RAILROADING", DisplayName = "Precision Scheduled Railroading", IsAvailable = true, IsNewThisEpisode = false },
            new() { Category = "Operations", TechnologyKey = "INTERMODAL", DisplayName = "Double-Stack Intermodal", IsAvailable = true, IsNewThisEpisode = false },
            new() { Category = "Operations", TechnologyKey = "UNIT_TRAIN", DisplayName = "Unit Train Operations", IsAvailable = true, IsNewThisEpisode = false },
            new() { Category = "Equipment", TechnologyKey = "ARTICULATED_WELL_CAR", DisplayName = "Articulated Well Cars", IsAvailable = true, IsNewThisEpisode = false },
            new() { Category = "Equipment", TechnologyKey = "ALUMINUM_COAL_CAR", DisplayName = "Aluminum Rotary-Dump Coal Cars", IsAvailable = true, IsNewThisEpisode = false }
        };
    }

    // ══════════════════════════════════════════════════════════════
    //  ROLE CHALLENGES
    // ══════════════════════════════════════════════════════════════

    private IReadOnlyList<EpisodeRoleChallengeDto> GenerateRoleChallenges()
    {
        // Four independent conditions may each add one challenge. A fallback guarantees the list
        // is never empty.
        var challenges = new List<EpisodeRoleChallengeDto>();

        // Dispatcher: weather-based routing challenge
        var severeWeather = _snapshot.Weather.Where(w => w.Severity is "Warning" or "Extreme").ToList();
        // Uses the same severity filter as the weather events. Difficulty is Hard if any of the
        // listed regions is Extreme.
        if (severeWeather.Count > 0)
        {
            challenges.Add(new EpisodeRoleChallengeDto
            {
                RoleType = "Dispatcher",
                ChallengeDescription = "Route trains around severe weather in " + string.Join(", ", severeWeather.Select(w => w.RegionCode)),
                BonusMultiplier = 1.5m,
                Difficulty = severeWeather.Any(w => w.Severity == "Extreme") ? "Hard" : "Medium"
            });
        }

        // Yardmaster: capacity challenge
        if (_snapshot.Weather.Count > 0 && _snapshot.Weather.Average(w => w.TrafficImpactMultiplier) < 0.8m)
        {
            // The Count check short-circuits before Average, so an empty weather list skips this
            // challenge instead of throwing. The 0.8 threshold matches the briefing's weather
            // guidance.
            challenges.Add(new EpisodeRoleChallengeDto
            {
                RoleType = "Yardmaster",
                ChallengeDescription = "Manage yard operations with weather delays causing congestion",
                BonusMultiplier = 1.3m,
                Difficulty = "Medium"
            });
        }

        // Engineer: fuel-efficient running
        if (_snapshot.Energy.DieselPriceUsd > 4.50m)
        {
            // The threshold is strictly greater than 4.50 per gallon. The price appears in the
            // text with two decimals.
            challenges.Add(new EpisodeRoleChallengeDto
            {
                RoleType = "Engineer",
                ChallengeDescription = $"Minimize fuel consumption with diesel at ${_snapshot.Energy.DieselPriceUsd:F2}/gal — use coasting zones",
                BonusMultiplier = 1.2m,
                Difficulty = "Easy"
            });
        }

        // CEO: operating ratio optimization
        if (_snapshot.Economics.InflationRate > 4.0m || _snapshot.Economics.FederalFundsRate > 5.5m)
        {
            // Either condition alone adds this challenge, for example inflation of 4.1 with a low
            // funds rate.
            challenges.Add(new EpisodeRoleChallengeDto
            {
                RoleType = "CEO",
                ChallengeDescription = "Optimize operating ratio under challenging economic conditions",
                BonusMultiplier = 1.4m,
                Difficulty = "Hard"
            });
        }

        // Default challenge if no special conditions
        if (challenges.Count == 0)
        {
            // Reached only when none of the four conditions above matched.
            challenges.Add(new EpisodeRoleChallengeDto
            {
                RoleType = "Dispatcher",
                ChallengeDescription = "Maintain on-time performance across all divisions",
                BonusMultiplier = 1.1m,
                Difficulty = "Easy"
            });
        }

        return challenges;
    }

    // ══════════════════════════════════════════════════════════════
    //  TEXT GENERATION
    // ══════════════════════════════════════════════════════════════

    private string GenerateTitle(DateTime date)
    {
        // DayOfWeek.ToString yields the English enum name, but MMMM uses the current culture's
        // month names, so the two parts can differ in language.
        var dayOfWeek = date.DayOfWeek.ToString();
        var dateStr = date.ToString("MMMM d, yyyy");
        return $"Operations Report — {dayOfWeek}, {dateStr}";
    }

    /// <summary>
    /// The first matching rule wins: extreme weather, then warning weather, high oil, low
    /// unemployment, strong growth, weak growth, then the default. High unemployment and inflation
    /// never produce a headline of their own.
    /// </summary>
    private string GenerateHeadline()
    {
        // Check for severe weather first
        var severeWeather = _snapshot.Weather.Where(w => w.Severity == "Extreme").ToList();
        if (severeWeather.Count > 0)
        {
            // Only the first Extreme entry in snapshot order is named; any other extreme regions
            // are left out of the headline.
            return $"SEVERE WEATHER ALERT: {severeWeather[0].Description} disrupting {severeWeather[0].RegionCode} rail operations";
        }

        var warningWeather = _snapshot.Weather.Where(w => w.Severity == "Warning").ToList();
        if (warningWeather.Count > 0)
        {
            // Reached only when no region is Extreme, and again only the first Warning entry in
            // snapshot order is used.
            return $"Weather Advisory: {warningWeather[0].Precipitation} conditions in {warningWeather[0].RegionCode} — reduced speeds in effect";
        }

        // Economic headlines
        if (_snapshot.Energy.CrudeOilPriceUsd > 95m)
        {
            // F0 rounds the price to whole dollars, whereas the event text shows cents.
            return $"Oil Surge: Crude at ${_snapshot.Energy.CrudeOilPriceUsd:F0}/barrel — carriers implement fuel surcharges";
        }

        if (_snapshot.Labor.UnemploymentRate < 3.5m)
        {
            return "Tight Labor Market: Railroads compete for qualified crew members";
        }

        if (_snapshot.Economics.GdpGrowthRate > 3.5m)
        {
            return $"Strong Economy: GDP growth at {_snapshot.Economics.GdpGrowthRate:F1}% — intermodal volumes surge";
        }

        if (_snapshot.Economics.GdpGrowthRate < 0.5m)
        {
            return $"Economic Headwinds: GDP growth slows to {_snapshot.Economics.GdpGrowthRate:F1}% — carriers adjust operations";
        }

        // Default
        return "Operations Proceeding Normally — All Divisions Reporting Green Board";
    }

    /// <summary>
    /// Always produces four parts in fixed order: weather, fuel prices, economic figures, then
    /// operating guidance.
    /// </summary>
    private string GenerateBriefing()
    {
        var parts = new List<string>();

        // Weather summary
        var severeWeather = _snapshot.Weather.Where(w => w.Severity != "Normal").ToList();
        // This filter is broader than the event filter: any severity other than "Normal",
        // including an unrecognised label or null, counts as an advisory.
        if (severeWeather.Count > 0)
        {
            var regions = string.Join(", ", severeWeather.Select(w => w.RegionCode));
            parts.Add($"Weather advisories in effect for {regions}. Dispatchers should monitor train progress and adjust schedules accordingly.");
        }
        else
        {
            parts.Add("Clear weather across all operating divisions. Normal operations expected.");
        }

        // Fuel prices
        parts.Add($"Diesel fuel at ${_snapshot.Energy.DieselPriceUsd:F2}/gallon. " +
                  $"Crude oil trading at ${_snapshot.Energy.CrudeOilPriceUsd:F0}/barrel.");

        // Economic outlook
        parts.Add($"Economy: GDP {_snapshot.Economics.GdpGrowthRate:F1}% growth, " +
                  $"unemployment {_snapshot.Labor.UnemploymentRate:F1}%, " +
                  $"consumer confidence at {_snapshot.Economics.ConsumerConfidenceIndex:F0}.");

        // Operating guidance
        var avgWeatherImpact = _snapshot.Weather.Count > 0 
            ? _snapshot.Weather.Average(w => w.TrafficImpactMultiplier) 
            : 1.0m;

        // With no weather the average defaults to 1.0, so guidance then depends only on GDP.
        // Weather below 0.8 takes precedence over strong growth.
        if (avgWeatherImpact < 0.8m)
        {
            parts.Add("Expect reduced train speeds and potential delays due to weather conditions.");
        }
        else if (_snapshot.Economics.GdpGrowthRate > 3.0m)
        {
            parts.Add("Strong economic conditions driving above-average traffic volumes.");
        }
        else
        {
            parts.Add("Normal traffic volumes expected today.");
        }

        // Parts are joined with single spaces into one paragraph, with no line breaks.
        return string.Join(" ", parts);
    }

    // ══════════════════════════════════════════════════════════════
    //  HELPER METHODS
    // ══════════════════════════════════════════════════════════════

    private static decimal GetSeasonalMultiplier(int month) => month switch
    {
        1 => 0.90m,   // January - post-holiday slowdown
        2 => 0.92m,   // February
        3 => 0.96m,   // March
        4 => 1.00m,   // April
        5 => 1.02m,   // May - spring ramp
        6 => 1.03m,   // June
        7 => 1.01m,   // July
        8 => 1.02m,   // August
        9 => 1.05m,   // September - autumn peak
        10 => 1.08m,  // October - peak shipping season
        11 => 1.04m,  // November - holiday ramp
        12 => 0.95m,  // December - holiday slowdown
        _ => 1.00m
    };

    /// <summary>
    /// Combined with the seasonal table, the timing factor ranges from 0.90 × 0.88 = 0.792 on a
    /// January Sunday to 1.08 × 1.03 ≈ 1.112 on an October Tuesday or Wednesday. The default arm
    /// only matters for values outside the seven defined days.
    /// </summary>
    private static decimal GetDayOfWeekMultiplier(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => 1.02m,    // Monday spike (weekend backlog)
        DayOfWeek.Tuesday => 1.03m,
        DayOfWeek.Wednesday => 1.03m,
        DayOfWeek.Thursday => 1.02m,
        DayOfWeek.Friday => 1.00m,    // Friday baseline
        DayOfWeek.Saturday => 0.92m,  // Weekend slowdown
        DayOfWeek.Sunday => 0.88m,    // Weekend slowdown
        _ => 1.00m
    };

    /// <summary>
    /// Ranges from 0.70 in February to 1.40 in October. Unlike the other multipliers, this value is
    /// used without a clamp.
    /// </summary>
    private static decimal GetGrainSeasonalMultiplier(int month) => month switch
    {
        1 => 0.75m,   // January - post-harvest slowdown
        2 => 0.70m,   // February
        3 => 0.80m,   // March
        4 => 0.85m,   // April
        5 => 0.80m,   // May
        6 => 0.85m,   // June
        7 => 0.90m,   // July - harvest starts
        8 => 1.00m,   // August
        9 => 1.25m,   // September - peak harvest
        10 => 1.40m,  // October - peak
        11 => 1.30m,  // November
        12 => 0.90m,  // December
        _ => 1.00m
    };

    /// <summary>
    /// Integer division groups months into quarters: months 1–3 give act 1 and 10–12 give act 4.
    /// August gives (7 / 3) + 1 = 3.
    /// </summary>
    private static int GetNarrativeAct(DateTime date) => ((date.Month - 1) / 3) + 1;

    /// <summary>
    /// Exactly six days qualify: January 1, April 1, July 1, July 4, October 1 and December 25.
    /// January 1 matches two clauses but counts once. The `is 1 or 4 or 7 or 10` pattern applies to
    /// Month before the &amp;&amp; is evaluated.
    /// </summary>
    private static bool IsLandmarkDay(DateTime date)
    {
        // Notable days: holidays and quarter starts
        return (date.Month == 1 && date.Day == 1) || // New Year
               (date.Month == 7 && date.Day == 4) || // Independence Day
               (date.Month == 12 && date.Day == 25) || // Christmas
               (date.Day == 1 && date.Month is 1 or 4 or 7 or 10); // Quarter start
    }
}
