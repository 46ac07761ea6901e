/*
 * Decides which simulated trains fit a train description, and keeps a registry of descriptions for
 * each layout. Every train query reads the layout's current state from the simulation engine and
 * finds the train by Id, so results reflect that state at the moment of the call. An unknown
 * layout or train yields false, an empty list, 0 or null rather than an error. A description is
 * turned into one pass/fail check per filter it sets, and its match mode combines those checks.
 * Vehicle groups are not stored on trains; they are inferred from name, type and tag text, and
 * that inference also feeds the similarity score used to pick the closest candidate train.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.ValueObjects;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Evaluates train descriptions against train metadata.
/// Determines which trains match criteria based on vehicle group, type, speed,
/// direction, name patterns, and custom tags. Supports predefined templates.
/// </summary>
public class TrainDescriptionService : ITrainDescriptionService
{
    private readonly ILogger<TrainDescriptionService> _logger;
    /// <summary>
    /// Source of live layout state; it is queried on every call and nothing from it is cached here.
    /// </summary>
    private readonly ISimulationEngine _simulationEngine;

    /// <summary>
    /// The outer key is the layout Id and the inner key is the description Id. Registering an Id
    /// that already exists under a layout replaces the old entry, and a layout's inner dictionary
    /// is kept even after its last description is removed.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, TrainDescription>> 
        _layoutDescriptions = new();

    public TrainDescriptionService(
        ILogger<TrainDescriptionService> logger,
        ISimulationEngine simulationEngine)
    {
        _logger = logger;
        _simulationEngine = simulationEngine;
    }

    /// <inheritdoc />
    public bool MatchesTrain(Guid layoutId, Guid trainId, TrainDescription description)
    {
        var state = _simulationEngine.GetState(layoutId);
        if (state == null) return false;

        var train = state.VirtualTrains.FirstOrDefault(t => t.Id == trainId);
        if (train == null) return false;

        // Each filter the description sets adds exactly one entry, so a description with three
        // filters produces three booleans, which are combined at the end.
        var criteria = new List<bool>();

        // Vehicle group criteria
        if (description.VehicleGroups.Count > 0)
        {
            // Within this single entry the listed groups are OR-ed regardless of Mode, so Diesel
            // or DieselElectric alone is enough to satisfy a list holding both.
            criteria.Add(description.VehicleGroups.Any(vg => IsInVehicleGroup(layoutId, trainId, vg)));
        }

        // Train type criteria
        if (description.TrainTypes.Count > 0)
        {
            // Each type name must equal the train's type apart from case; substrings do not count
            // here, unlike in the group inference.
            criteria.Add(description.TrainTypes.Any(tt =>
                string.Equals(tt, train.TrainType, StringComparison.OrdinalIgnoreCase)));
        }

        // Car count criteria, inclusive like the address bounds below
        if (description.MinCarCount.HasValue)
            criteria.Add(train.ConsistCarIds.Count >= description.MinCarCount.Value);
        // Worked bounds: MaxCarCount 10 admits a 10-car train and rejects an 11-car one, while
        // MinCarCount 51 rejects a 50-car train.
        if (description.MaxCarCount.HasValue)
            criteria.Add(train.ConsistCarIds.Count <= description.MaxCarCount.Value);

        // Speed criteria
        if (description.MinMaxSpeed.HasValue)
            criteria.Add(train.MaxSpeedMph >= description.MinMaxSpeed.Value);
        // These bounds test the train's top-speed capability, not its current speed. With
        // MinMaxSpeed 60, a train whose maximum is exactly 60 passes.
        if (description.MaxMaxSpeed.HasValue)
            criteria.Add(train.MaxSpeedMph <= description.MaxMaxSpeed.Value);
        // Either address bound may be set alone; setting both gives an inclusive range such as 100
        // to 199.
        if (description.MinDccAddress.HasValue)
            criteria.Add(train.DccAddress >= description.MinDccAddress.Value);
        if (description.MaxDccAddress.HasValue)
            criteria.Add(train.DccAddress <= description.MaxDccAddress.Value);

        // Direction criteria
        if (!string.IsNullOrEmpty(description.RequiredDirection))
        {
            // The direction enum's name is compared without regard to case, so "forward" matches a
            // value named Forward. The Eastbound and Westbound templates depend on this through
            // the names Forward and Reverse.
            var dir = train.Direction.ToString();
            criteria.Add(string.Equals(dir, description.RequiredDirection, StringComparison.OrdinalIgnoreCase));
        }

        // Name pattern criteria
        if (!string.IsNullOrEmpty(description.NamePattern))
        {
            // The pattern must cover the whole name, because MatchesWildcard anchors it at both
            // ends.
            criteria.Add(MatchesWildcard(train.Name, description.NamePattern));
        }

        // Vehicle tag criteria
        if (description.RequiredTags.Count > 0)
        {
            var trainTags = GetTrainTags(train);
            // Every required tag must be present, compared without regard to case; tags come from
            // the same parsing used everywhere else in this class.
            criteria.Add(description.RequiredTags.All(rt =>
                trainTags.Contains(rt, StringComparer.OrdinalIgnoreCase)));
        }

        if (description.ExcludedTags.Count > 0)
        {
            // When both tag lists are set, the tags are parsed a second time here. This entry is
            // true only if none of the excluded tags appears.
            var trainTags = GetTrainTags(train);
            criteria.Add(!description.ExcludedTags.Any(et =>
                trainTags.Contains(et, StringComparer.OrdinalIgnoreCase)));
        }

        // With no filter set, every train matches, which is how the "All Trains" template matches
        // everything.
        if (criteria.Count == 0) return true;

        // For checks [true, false, true], Any mode yields true and every other mode yields false,
        // because those modes need all checks to pass.
        return description.Mode == MatchMode.Any
            ? criteria.Any(c => c)
            : criteria.All(c => c);
    }

    /// <inheritdoc />
    public IReadOnlyList<Guid> FindMatchingTrains(Guid layoutId, TrainDescription description)
    {
        var state = _simulationEngine.GetState(layoutId);
        if (state == null) return Array.Empty<Guid>();

        // Results keep the order of VirtualTrains. Each train goes through MatchesTrain, which
        // fetches the state and looks the train up again.
        return state.VirtualTrains
            .Where(t => MatchesTrain(layoutId, t.Id, description))
            .Select(t => t.Id)
            .ToList();
    }

    /// <inheritdoc />
    public IReadOnlyList<TrainDescription> GetMatchingDescriptions(Guid layoutId, Guid trainId)
    {
        // Only descriptions registered for this layout are tested; predefined templates take part
        // only if they have been registered.
        return GetAllDescriptions(layoutId)
            .Where(d => MatchesTrain(layoutId, trainId, d))
            .ToList();
    }

    /// <inheritdoc />
    public bool IsInVehicleGroup(Guid layoutId, Guid trainId, VehicleGroup group)
    {
        var state = _simulationEngine.GetState(layoutId);
        if (state == null) return false;

        var train = state.VirtualTrains.FirstOrDefault(t => t.Id == trainId);
        if (train == null) return false;

        // Returns false when the layout has no state or the train is not in it, so callers cannot
        // tell "unknown" apart from "not a member".
        return InferVehicleGroup(train, group);
    }

    /// <inheritdoc />
    public IReadOnlyList<VehicleGroup> GetVehicleGroups(Guid layoutId, Guid trainId)
    {
        var state = _simulationEngine.GetState(layoutId);
        if (state == null) return Array.Empty<VehicleGroup>();

        var train = state.VirtualTrains.FirstOrDefault(t => t.Id == trainId);
        if (train == null) return Array.Empty<VehicleGroup>();

        var groups = new List<VehicleGroup>();
        // Every enum value is tested in declaration order, and a train can collect several groups
        // or none at all.
        foreach (VehicleGroup vg in Enum.GetValues(typeof(VehicleGroup)))
        {
            if (InferVehicleGroup(train, vg))
                groups.Add(vg);
        }
        return groups;
    }

    /// <inheritdoc />
    public void RegisterDescription(Guid layoutId, TrainDescription description)
    {
        // GetOrAdd creates the layout's dictionary on its first registration. AddOrUpdate keeps
        // whichever description was registered last for a given Id.
        _layoutDescriptions
            .GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, TrainDescription>())
            .AddOrUpdate(description.Id, description, (_, _) => description);

        _logger.LogDebug(
            "Registered train description '{Name}' for layout {LayoutId}",
            description.Name, layoutId);
    }

    /// <inheritdoc />
    public void UnregisterDescription(Guid layoutId, Guid descriptionId)
    {
        // An unknown layout or description Id is ignored without error.
        if (_layoutDescriptions.TryGetValue(layoutId, out var descriptions))
            descriptions.TryRemove(descriptionId, out _);
    }

    /// <inheritdoc />
    public IReadOnlyList<TrainDescription> GetAllDescriptions(Guid layoutId)
    {
        if (_layoutDescriptions.TryGetValue(layoutId, out var descriptions))
            return descriptions.Values.ToList();
        return Array.Empty<TrainDescription>();
    }

    /// <inheritdoc />
    public IReadOnlyList<TrainDescription> GetPredefinedTemplates() => PredefinedTemplatesCache.Value;

    /// <inheritdoc />
    public float CalculateSimilarity(Guid layoutId, Guid trainId1, Guid trainId2)
    {
        var state = _simulationEngine.GetState(layoutId);
        if (state == null) return 0f;

        var train1 = state.VirtualTrains.FirstOrDefault(t => t.Id == trainId1);
        var train2 = state.VirtualTrains.FirstOrDefault(t => t.Id == trainId2);
        if (train1 == null || train2 == null) return 0f;

        // The score adds per-factor values that each lie between 0 and 1. Factors counts only the
        // comparisons for which both trains have data, so missing data neither raises nor lowers
        // the average.
        float score = 0f;
        int factors = 0;

        // Type similarity
        if (!string.IsNullOrEmpty(train1.TrainType) && !string.IsNullOrEmpty(train2.TrainType))
        {
            factors++;
            if (string.Equals(train1.TrainType, train2.TrainType, StringComparison.OrdinalIgnoreCase))
                score += 1.0f;
        }

        // Speed similarity
        if (train1.MaxSpeedMph > 0 && train2.MaxSpeedMph > 0)
        {
            factors++;
            // This is the ratio of the slower top speed to the faster: 40 and 80 mph give 0.5, and
            // equal speeds give 1.
            float speedDiff = Math.Min(train1.MaxSpeedMph, train2.MaxSpeedMph) /
                              (float)Math.Max(train1.MaxSpeedMph, train2.MaxSpeedMph);
            score += speedDiff;
        }

        // Vehicle group similarity
        var groups1 = GetVehicleGroups(layoutId, trainId1);
        var groups2 = GetVehicleGroups(layoutId, trainId2);
        if (groups1.Count > 0 && groups2.Count > 0)
        {
            factors++;
            // This is intersection over union: groups {Diesel, FreightCar} against {Diesel} give
            // 1/2.
            int matches = groups1.Intersect(groups2).Count();
            int totalUnique = groups1.Union(groups2).Count();
            if (totalUnique > 0)
                score += (float)matches / totalUnique;
        }

        // Tag overlap
        var tags1 = GetTrainTags(train1);
        var tags2 = GetTrainTags(train2);
        if (tags1.Count > 0 && tags2.Count > 0)
        {
            factors++;
            // Tags use the same overlap ratio as groups, but the comparison ignores case, so
            // "Steam" and "steam" count as one shared tag.
            int tagMatches = tags1.Intersect(tags2, StringComparer.OrdinalIgnoreCase).Count();
            int totalTags = tags1.Union(tags2, StringComparer.OrdinalIgnoreCase).Count();
            if (totalTags > 0)
                score += (float)tagMatches / totalTags;
        }

        // Worked example: the same type scores 1, speeds of 40 and 80 add 0.5, the groups above
        // add 0.5, and with no tags on one train there are 3 factors, giving 2.0/3 ≈ 0.67. With no
        // usable factor the result is 0.
        return factors > 0 ? score / factors : 0f;
    }

    /// <inheritdoc />
    public Guid? FindMostSimilarTrain(Guid layoutId, Guid referenceTrainId,
        IEnumerable<Guid> candidateTrainIds)
    {
        Guid? best = null;
        // Starting at 0 and using a strict comparison means a candidate scoring 0 is never chosen
        // and ties keep the earliest candidate. The result is null for an empty list or when no
        // candidate scores above zero.
        float bestScore = 0f;

        foreach (var candidateId in candidateTrainIds)
        {
            // Compared with itself, a train scores 1 on every factor it has, so the reference is
            // skipped to avoid choosing it.
            if (candidateId == referenceTrainId) continue;
            float score = CalculateSimilarity(layoutId, referenceTrainId, candidateId);
            if (score > bestScore)
            {
                bestScore = score;
                best = candidateId;
            }
        }

        return best;
    }

    // ---- Private Helpers ----

    /// <summary>
    /// Predefined templates. Lazy-initialized singleton to avoid rebuilding the list on every call.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<TrainDescription>> PredefinedTemplatesCache =
        new(BuildPredefinedTemplates);

    /// <summary>
    /// Lazy runs this builder once, so every caller and every service instance shares the same list
    /// and the same description objects. Each template sets only one filter, which means Mode = Any
    /// does not change its result: the OR across listed groups or types already happens inside that
    /// single check.
    /// </summary>
    private static IReadOnlyList<TrainDescription> BuildPredefinedTemplates() => new List<TrainDescription>
    {
        new() { Name = "All Trains", Description = "Matches every train", IsPredefined = true },
        new() { Name = "Steam Locomotives", Description = "Steam-powered locomotives",
            IsPredefined = true, VehicleGroups = { VehicleGroup.Steam } },
        new() { Name = "Diesel Locomotives", Description = "Diesel/diesel-electric locomotives",
            IsPredefined = true, VehicleGroups = { VehicleGroup.Diesel, VehicleGroup.DieselElectric },
            Mode = MatchMode.Any },
        new() { Name = "Electric Locomotives", Description = "Electric locomotives",
            IsPredefined = true, VehicleGroups = { VehicleGroup.Electric } },
        new() { Name = "Passenger Trains", Description = "Trains with passenger cars",
            IsPredefined = true, TrainTypes = { "Passenger" } },
        new() { Name = "Freight Trains", Description = "Freight/goods trains",
            IsPredefined = true, TrainTypes = { "Freight", "Manifest", "Unit" },
            Mode = MatchMode.Any },
        new() { Name = "Mixed Trains", Description = "Mixed freight and passenger",
            IsPredefined = true, TrainTypes = { "Mixed" } },
        new() { Name = "Light Engines", Description = "Locomotives running light (no cars)",
            IsPredefined = true, TrainTypes = { "Light Engine", "Light" },
            Mode = MatchMode.Any },
        new() { Name = "Short Trains", Description = "Trains with 10 or fewer cars",
            IsPredefined = true, MaxCarCount = 10 },
        new() { Name = "Long Trains", Description = "Trains with more than 50 cars",
            IsPredefined = true, MinCarCount = 51 },
        new() { Name = "High Speed", Description = "Trains capable of 60+ MPH",
            IsPredefined = true, MinMaxSpeed = 60 },
        new() { Name = "Slow Speed", Description = "Trains limited to 25 MPH or less",
            IsPredefined = true, MaxMaxSpeed = 25 },
        new() { Name = "Eastbound", Description = "Trains traveling eastbound",
            IsPredefined = true, RequiredDirection = "Forward" },
        new() { Name = "Westbound", Description = "Trains traveling westbound",
            IsPredefined = true, RequiredDirection = "Reverse" },
        new() { Name = "Multiple Units", Description = "EMU/DMU multiple unit trains",
            IsPredefined = true, VehicleGroups = { VehicleGroup.MultipleUnit, VehicleGroup.Railcar },
            Mode = MatchMode.Any },
        new() { Name = "Intermodal", Description = "Container/intermodal trains",
            IsPredefined = true, VehicleGroups = { VehicleGroup.Intermodal } },
        new() { Name = "Unit Coal/Grain", Description = "Unit hopper trains",
            IsPredefined = true, VehicleGroups = { VehicleGroup.Hopper } },
        new() { Name = "Tank Trains", Description = "Unit tank car trains",
            IsPredefined = true, VehicleGroups = { VehicleGroup.TankCar } },
        new() { Name = "Autorack", Description = "Vehicle carrier trains",
            IsPredefined = true, VehicleGroups = { VehicleGroup.Autorack } },
        new() { Name = "Maintenance of Way", Description = "MOW equipment trains",
            IsPredefined = true, VehicleGroups = { VehicleGroup.MaintenanceOfWay } },
    };

    /// <summary>
    /// Matching works on lowercase substrings. The name is consulted only for the power groups and
    /// a few car words, while most car groups look only at the type. A train named "hopper"
    /// therefore counts as FreightCar but not Hopper, and "flat" also covers "flatcar". Any group
    /// without its own arm returns false.
    /// </summary>
    private bool InferVehicleGroup(VirtualTrainState train, VehicleGroup group)
    {
        // Use train type and name patterns to infer vehicle group
        var name = train.Name.ToLowerInvariant();
        // A null type becomes empty, so every group decided by type alone is false for such a
        // train.
        var type = train.TrainType?.ToLowerInvariant() ?? "";
        // Tags are consulted only for Steam, Diesel and Electric, and they are parsed afresh on
        // each call.
        var tags = GetTrainTags(train);

        // Group membership is inferred from substrings, so one train can fall into several groups.
        // For example, a type of "diesel-electric freight" satisfies Diesel, DieselElectric and
        // FreightCar. A type containing "dmu" counts as both Railcar and MultipleUnit.
        return group switch
        {
            VehicleGroup.Steam =>
                name.Contains("steam") || type.Contains("steam") || tags.Contains("steam", StringComparer.OrdinalIgnoreCase),
            VehicleGroup.Diesel =>
                name.Contains("diesel") || type.Contains("diesel") || tags.Contains("diesel", StringComparer.OrdinalIgnoreCase),
            VehicleGroup.Electric =>
                name.Contains("electric") || type.Contains("electric") || tags.Contains("electric", StringComparer.OrdinalIgnoreCase),
            VehicleGroup.DieselElectric =>
                type.Contains("diesel-electric") || type.Contains("dieselelectric"),
            VehicleGroup.PassengerCar =>
                type.Contains("passenger") || name.Contains("coach") || name.Contains("sleeper") || name.Contains("diner"),
            VehicleGroup.FreightCar =>
                type.Contains("freight") || name.Contains("boxcar") || name.Contains("hopper") || name.Contains("tank"),
            VehicleGroup.Caboose =>
                name.Contains("caboose") || name.Contains("brake van"),
            VehicleGroup.MaintenanceOfWay =>
                type.Contains("mow") || type.Contains("maintenance"),
            VehicleGroup.Railcar =>
                type.Contains("railcar") || type.Contains("railbus") || type.Contains("dmu"),
            VehicleGroup.MultipleUnit =>
                type.Contains("emu") || type.Contains("dmu") || type.Contains("multiple unit"),
            VehicleGroup.ControlCar =>
                type.Contains("control car") || type.Contains("cab car"),
            VehicleGroup.Intermodal =>
                type.Contains("intermodal") || type.Contains("container"),
            VehicleGroup.Autorack =>
                type.Contains("autorack") || type.Contains("auto rack"),
            VehicleGroup.TankCar =>
                type.Contains("tank"),
            VehicleGroup.Hopper =>
                type.Contains("hopper"),
            VehicleGroup.Gondola =>
                type.Contains("gondola"),
            VehicleGroup.Boxcar =>
                type.Contains("boxcar") || type.Contains("box car"),
            VehicleGroup.Flatcar =>
                type.Contains("flat") || type.Contains("flatcar"),
            VehicleGroup.Reefer =>
                type.Contains("reefer") || type.Contains("refrigerat"),
            VehicleGroup.CraneEquipment =>
                type.Contains("crane") || type.Contains("wreck"),
            _ => false,
        };
    }

    /// <summary>Parses the Tags JSON field as a string list.</summary>
    private static List<string> GetTrainTags(VirtualTrainState train)
    {
        // A null or empty Tags value gives an empty list before any parsing is attempted.
        if (string.IsNullOrEmpty(train.Tags)) return new List<string>();
        try
        {
            // The value is first read as a JSON array of strings; a JSON literal null deserializes
            // to null and becomes an empty list.
            return JsonSerializer.Deserialize<List<string>>(train.Tags) ?? new List<string>();
        }
        catch
        {
            // Any parse exception falls back to comma-separated text: "steam, heritage" becomes
            // ["steam", "heritage"], and ", ," becomes an empty list.
            return train.Tags.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }

    /// <summary>Case-insensitive wildcard matching (* matches any sequence).</summary>
    private static bool MatchesWildcard(string input, string pattern)
    {
        // Regex.Escape neutralises every regex metacharacter, turning * and ? into \* and \?, and
        // these are then mapped back to .* and a single-character dot. "Coal*" becomes ^Coal.*$,
        // which matches "Coal Drag 1" but not "Big Coal".
        var regex = "^" + Regex.Escape(pattern)
            .Replace("\\*", ".*")
            .Replace("\\?", ".") + "$";
        // The anchors require the whole name to match, and IgnoreCase lets "coal*" match "Coal
        // Drag 1".
        return Regex.IsMatch(input, regex, RegexOptions.IgnoreCase);
    }
}
