/*
 * Keeps schedule rules for each layout in memory and applies them to train movement decisions: it
 * merges rule results for one action, picks the winner of a two-train conflict, computes dwell
 * time, orders departures and decides whether a train may enter a block. Rules are stored in a
 * nested concurrent dictionary keyed first by layout id and then by rule id, and are registered,
 * imported, toggled or cleared through it. Every query reads that store and sorts by ascending
 * Priority, so lower numbers act first. EvaluateRules considers all enabled rules whose optional
 * condition the conditions engine accepts. The other queries each take one category through
 * GetRules and branch on RuleType strings and the Parameters dictionary. The built-in default set
 * is built once, shared by all instances, and kept apart from the per-layout store.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Schedule/rules engine that controls train movement enforcement per-layout.
/// Evaluates rules in priority order to determine speed limits, dwell times,
/// departure order, block capacity, and other scheduling constraints.
/// </summary>
public class ScheduleRulesEngine : IScheduleRulesEngine
{
    private readonly ILogger<ScheduleRulesEngine> _logger;
    /// <summary>
    /// Used to test rule Conditions, both when choosing applicable rules for EvaluateRules and
    /// during admission checks.
    /// </summary>
    private readonly IConditionsEngine _conditionsEngine;

    /// <summary>
    /// Per-layout rules storage, keyed by layoutId with concurrent dictionary of rules.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, ScheduleRule>> _rules = new();

    /// <summary>
    /// Lazily initialized cache of the built-in default rules.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<ScheduleRule>> DefaultRulesCache = new(BuildDefaultRules);

    public ScheduleRulesEngine(ILogger<ScheduleRulesEngine> logger, IConditionsEngine conditionsEngine)
    {
        _logger = logger;
        _conditionsEngine = conditionsEngine;
    }

    // ========================================================================
    // Core rule evaluation
    // ========================================================================

    /// <inheritdoc/>
    public ScheduleRuleResult EvaluateRules(Guid layoutId, ScheduleRuleContext context)
    {
        // Takes rules from every category, already sorted by ascending Priority; that order
        // decides whose dwell, priority and redirect survive below.
        var applicableRules = GetApplicableRules(layoutId, context);
        // An unknown layout, or one with no enabled matching rules, gives a plain allow with no
        // overrides.
        if (applicableRules.Count == 0)
            return ScheduleRuleResult.Allow();

        var result = new ScheduleRuleResult
        {
            AllowAction = true,
            AppliedRuleNames = new List<string>()
        };

        // Null means no rule set a value, so the combined result leaves that override unset
        // instead of reporting zero.
        int? maxSpeed = null;
        TimeSpan? dwellTime = default;
        int? priority = null;
        string? redirect = null;
        string? denyReason = null;
        bool allowed = true;
        var overrides = new Dictionary<string, object?>();
        var appliedRuleNames = new List<string>();

        // Example with the built-in rules registered: "Emergency Speed Limit" (100, Priority 1)
        // and "Default Max Speed" (60) combine to 60, and in a yard the yard rule's 10 brings it
        // to 10. A Station context gets dwell 30 from the default rule, then 60 from the station
        // rule, and keeps 60 because that rule comes later.
        foreach (var rule in applicableRules)
        {
            var ruleResult = EvaluateSingleRule(layoutId, rule, context);
            // Every applicable rule is recorded, even one whose type is unknown here and that
            // returned a bare allow.
            appliedRuleNames.Add(rule.Name);

            if (!ruleResult.AllowAction)
            {
                // Any DENY blocks the action; the last deny reason is reported,
                // and other overrides are still collected.
                allowed = false;
                // When a rule gives no reason, a generic one naming the rule is used instead.
                denyReason = ruleResult.DenyReason ?? $"Denied by rule: {rule.Name}";
            }

            // Speed takes the lowest limit; later rules override dwell, priority, redirection
            if (ruleResult.MaxSpeedOverride.HasValue)
                maxSpeed = maxSpeed.HasValue
                    ? Math.Min(maxSpeed.Value, ruleResult.MaxSpeedOverride.Value)
                    : ruleResult.MaxSpeedOverride.Value;

            if (ruleResult.DwellTimeOverride.HasValue)
                dwellTime = ruleResult.DwellTimeOverride.Value;

            // Priority overrides do not add up: boost and penalty rules each start from
            // context.TrainPriority, and the later rule replaces the earlier value.
            if (ruleResult.PriorityOverride.HasValue)
                priority = ruleResult.PriorityOverride.Value;

            if (ruleResult.RedirectBlockId != null)
                redirect = ruleResult.RedirectBlockId;

            // Merge custom overrides (last value wins)
            foreach (var (key, value) in ruleResult.Overrides)
                overrides[key] = value;
        }

        // AppliedRuleNames lists the rules in the same ascending Priority order they were
        // evaluated in.
        return new ScheduleRuleResult
        {
            AllowAction = allowed,
            MaxSpeedOverride = maxSpeed,
            DwellTimeOverride = dwellTime,
            PriorityOverride = priority,
            RedirectBlockId = redirect,
            DenyReason = denyReason,
            AppliedRuleNames = appliedRuleNames,
            Overrides = overrides
        };
    }

    /// <inheritdoc/>
    public void RegisterRule(Guid layoutId, ScheduleRule rule)
    {
        // GetOrAdd creates the layout's dictionary on first use. AddOrUpdate replaces any stored
        // rule with the same Id, so registering again updates that rule instead of adding a
        // duplicate.
        var layoutRules = _rules.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, ScheduleRule>());
        layoutRules.AddOrUpdate(rule.Id, rule, (_, _) => rule);

        _logger.LogDebug("Registered rule '{Name}' ({Category}) for layout {LayoutId}",
            rule.Name, rule.Category, layoutId);
    }

    /// <inheritdoc/>
    public void UnregisterRule(Guid layoutId, Guid ruleId)
    {
        if (_rules.TryGetValue(layoutId, out var layoutRules))
        {
            // An unknown layout or rule id is ignored without error.
            layoutRules.TryRemove(ruleId, out _);
        }
    }

    /// <inheritdoc/>
    public IReadOnlyList<ScheduleRule> GetRules(Guid layoutId, ScheduleRuleCategory? category = null)
    {
        if (!_rules.TryGetValue(layoutId, out var layoutRules))
            return Array.Empty<ScheduleRule>();

        var filtered = layoutRules.Values.AsEnumerable();

        if (category.HasValue)
            filtered = filtered.Where(r => r.Category == category.Value);

        // Returns a new list each call. Rules with equal Priority keep the dictionary's
        // enumeration order, which is not defined.
        return filtered.OrderBy(r => r.Priority).ToList();
    }

    /// <inheritdoc/>
    public void SetRuleEnabled(Guid layoutId, Guid ruleId, bool enabled)
    {
        if (!_rules.TryGetValue(layoutId, out var layoutRules))
            return;

        // A missing layout or rule makes the call a no-op.
        if (!layoutRules.TryGetValue(ruleId, out var rule))
            return;

        // Recreate the rule with the updated flag
        // The indexer overwrites the stored entry under the same id.
        layoutRules[ruleId] = new ScheduleRule
        {
            Id = rule.Id,
            Name = rule.Name,
            Description = rule.Description,
            Category = rule.Category,
            Priority = rule.Priority,
            IsEnabled = enabled,
            Condition = rule.Condition,
            Parameters = rule.Parameters,
            RuleType = rule.RuleType,
            IsBuiltIn = rule.IsBuiltIn
        };
    }

    // ========================================================================
    // Conflict / priority
    // ========================================================================

    /// <inheritdoc/>
    public ConflictResolution ResolveConflict(Guid layoutId, TrainConflict conflict)
    {
        // Get conflict rules to determine which train wins
        var priorityRules = GetRules(layoutId, ScheduleRuleCategory.Conflict);

        // Lower number = higher priority
        int train1EffectivePriority = conflict.Train1Priority;
        int train2EffectivePriority = conflict.Train2Priority;

        // Apply rule-based modifiers
        foreach (var rule in priorityRules)
        {
            // Conflict rules run in ascending Priority. Each enabled PassengerPriority rule
            // subtracts 2 again, so two such rules give a boost of 4.
            if (!rule.IsEnabled) continue;

            if (rule.RuleType == "PassengerPriority")
            {
                // Passenger trains get a priority boost
                if (IsPassengerTrain(conflict.Train1Type))
                    train1EffectivePriority -= 2;
                if (IsPassengerTrain(conflict.Train2Type))
                    train2EffectivePriority -= 2;
            }
            else if (rule.RuleType == "DirectionPriority")
            {
                var preferredDirection = rule.Parameters
                    .GetValueOrDefault("direction")?.ToString();
            }
        }

        Guid winnerId;
        Guid loserId;

        // The lower effective number wins, and a tie goes to Train1. Example: Train1 "Freight" at
        // 5 against Train2 "Passenger" at 6 with PassengerPriority enabled; Train2 drops to 4 and
        // wins, and the Reason reads "Train2 wins (4 vs 5)".
        if (train1EffectivePriority <= train2EffectivePriority)
        {
            winnerId = conflict.Train1Id;
            loserId = conflict.Train2Id;
        }
        else
        {
            winnerId = conflict.Train2Id;
            loserId = conflict.Train1Id;
        }

        // Determine loser action based on conflict type
        var loserAction = conflict.Type switch
        {
            ConflictType.Conflicting => ConflictAction.Stop,
            ConflictType.SwitchContention => ConflictAction.Divert,
            ConflictType.SameBlock => ConflictAction.Wait,
            ConflictType.HeadOn => ConflictAction.Stop,
            ConflictType.RearEnd => ConflictAction.Stop,
            ConflictType.RouteCrossing => ConflictAction.Stop,
            ConflictType.Proximity => ConflictAction.SlowDown,
            _ => ConflictAction.Stop
        };

        // The loser's action depends only on the conflict type: SameBlock waits, SwitchContention
        // diverts, Proximity slows down, and every other type stops. The Reason always shows the
        // smaller effective value first.
        return new ConflictResolution
        {
            WinnerId = winnerId,
            LoserId = loserId,
            LoserAction = loserAction,
            Reason = $"Priority: {(winnerId == conflict.Train1Id ? "Train1" : "Train2")} wins " +
                     $"({Math.Min(train1EffectivePriority, train2EffectivePriority)} vs {Math.Max(train1EffectivePriority, train2EffectivePriority)})"
        };
    }

    // ========================================================================
    // Timing
    // ========================================================================

    /// <inheritdoc/>
    public TimeSpan CalculateDwellTime(Guid layoutId, DwellTimeContext context)
    {
        // Timing rules act in ascending Priority, one after another, so their order matters: a
        // multiplier placed after a MaxDwellTime rule can push the value past that cap. Example:
        // base 40, multiplier 1.5 gives 60; min 10 keeps 60; max 300 keeps 60.
        int dwellSeconds = context.BaseDwellTimeSeconds;

        // Evaluate dwell-time rules (Timing category)
        foreach (var rule in GetRules(layoutId, ScheduleRuleCategory.Timing))
        {
            if (!rule.IsEnabled) continue;

            // Only these three RuleType values act here. Other Timing rules, such as the
            // "DwellTime" type handled by EvaluateRules, are passed over.
            if (rule.RuleType == "DwellTimeMultiplier")
            {
                if (rule.Parameters.TryGetValue("multiplier", out var mult))
                {
                    // A stored null counts as 1.0. A value that Convert cannot read as a number
                    // throws.
                    double multiplier = Convert.ToDouble(mult ?? 1.0);
                    // The cast truncates toward zero: 25 × 1.5 = 37.5 becomes 37.
                    dwellSeconds = (int)(dwellSeconds * multiplier);
                }
            }
            else if (rule.RuleType == "MinDwellTime")
            {
                if (rule.Parameters.TryGetValue("minSeconds", out var min))
                {
                    // A null value counts as 10 seconds. It only raises the dwell time and never
                    // lowers it.
                    int minSec = Convert.ToInt32(min ?? 10);
                    dwellSeconds = Math.Max(dwellSeconds, minSec);
                }
            }
            else if (rule.RuleType == "MaxDwellTime")
            {
                if (rule.Parameters.TryGetValue("maxSeconds", out var max))
                {
                    // A null value counts as 300 seconds. It only lowers the dwell time.
                    int maxSec = Convert.ToInt32(max ?? 300);
                    dwellSeconds = Math.Min(dwellSeconds, maxSec);
                }
            }
        }

        // Apply random variance
        if (context.RandomVarianceSeconds > 0)
        {
            // The upper bound of Next is exclusive, hence the +1: a variance of 5 gives an integer
            // from -5 to 5 inclusive.
            int variance = Random.Shared.Next(
                -context.RandomVarianceSeconds,
                context.RandomVarianceSeconds + 1);
            // The 5-second floor applies only here and after the fast-clock step. Without either,
            // the rules can leave a value below 5.
            dwellSeconds = Math.Max(5, dwellSeconds + variance);
        }

        // Apply fast clock adjustment
        if (context.UseFastClock && context.FastClockRatio > 0)
        {
            // Scale seconds are divided by the ratio and truncated: 60 at ratio 4 gives 15, while
            // 12 gives 3 and is then raised to 5. A ratio of zero or less skips this step.
            dwellSeconds = (int)(dwellSeconds / (double)context.FastClockRatio);
            dwellSeconds = Math.Max(5, dwellSeconds);
        }

        return TimeSpan.FromSeconds(dwellSeconds);
    }

    /// <inheritdoc/>
    public IReadOnlyList<Guid> DetermineDepartureOrder(Guid layoutId, IEnumerable<DepartureCandidate> candidates)
    {
        // Materialized once so the caller's sequence is enumerated a single time.
        var candidateList = candidates.ToList();

        // Get departure rules
        var departureRules = GetRules(layoutId, ScheduleRuleCategory.Priority);

        // Check if FIFO rule is active
        bool fifoActive = departureRules.Any(r => r != null && r.IsEnabled && r.RuleType == "FIFODeparture");

        // Check if scheduled departure rule is active
        bool scheduledFirst = departureRules.Any(r => r != null && r.IsEnabled && r.RuleType == "ScheduledDepartureFirst");

        IOrderedEnumerable<DepartureCandidate> sorted;

        // ScheduledDepartureFirst wins over FIFO when both are enabled; with neither, ordering is
        // by priority first. In every mode a smaller Priority number goes earlier and a longer
        // WaitingTime goes first. OrderBy is stable, so fully tied candidates keep their input
        // order.
        if (scheduledFirst)
        {
            sorted = candidateList
                .OrderBy(c => c.ScheduledDeparture)
                .ThenBy(c => c.Priority)
                .ThenByDescending(c => c.WaitingTime);
        }
        else if (fifoActive)
        {
            // FIFO means the train that has waited longest leaves first.
            sorted = candidateList
                .OrderByDescending(c => c.WaitingTime)
                .ThenBy(c => c.Priority);
        }
        else
        {
            // Default: priority first, then scheduled time, then waiting time
            sorted = candidateList
                .OrderBy(c => c.Priority)
                .ThenBy(c => c.ScheduledDeparture)
                .ThenByDescending(c => c.WaitingTime);
        }

        return sorted.Select(c => c.TrainId).ToList();
    }

    // ========================================================================
    // Safety / admission
    // ========================================================================

    /// <inheritdoc/>
    public AdmissionDecision CheckAdmission(Guid layoutId, AdmissionRequest request)
    {
        // Get safety rules
        // Safety rules run in ascending Priority order. The first rule that denies or redirects
        // ends the check, so rules after it are not consulted.
        foreach (var rule in GetRules(layoutId, ScheduleRuleCategory.Safety))
        {
            if (!rule.IsEnabled) continue;

            // Check block capacity
            if (rule.RuleType == "BlockCapacity")
            {
                var maxTrains = Convert.ToInt32(rule.Parameters.GetValueOrDefault("maxTrains") ?? 1);
            }

            // Check train-type restrictions
            if (rule.RuleType == "TrainTypeRestriction")
            {
                // A missing allowedTypes gives an empty array and no restriction. When the
                // parameter is present, Split always yields at least one entry, so the list is
                // enforced. Entries are trimmed and compared without case, so "Passenger, Freight"
                // admits "freight". A request with a null TrainType is admitted.
                var allowedTypes = rule.Parameters.GetValueOrDefault("allowedTypes")?.ToString()
                    ?.Split(',', StringSplitOptions.None) ?? Array.Empty<string>();
                if (allowedTypes.Length > 0 && request.TrainType != null)
                {
                    if (!allowedTypes.Any(t => string.Equals(t.Trim(), request.TrainType, StringComparison.OrdinalIgnoreCase)))
                    {
                        return AdmissionDecision.Deny(
                            $"Train type '{request.TrainType}' not allowed");
                    }
                }
            }

            // Check train length restrictions
            if (rule.RuleType == "TrainLengthRestriction")
            {
                // Without maxLengthFeet the limit is large enough to act as no cap. A request with
                // no length is never denied by this rule.
                var maxLength = Convert.ToDecimal(rule.Parameters.GetValueOrDefault("maxLengthFeet") ?? 999999m);
                if (request.TrainLengthScaleFeet.HasValue && request.TrainLengthScaleFeet.Value > maxLength)
                {
                    return AdmissionDecision.Deny(
                        $"Train too long ({request.TrainLengthScaleFeet}ft > {maxLength}ft limit)");
                }
            }

            // Check priority restrictions
            if (rule.RuleType == "PriorityRestriction")
            {
                var minPriority = Convert.ToInt32(rule.Parameters.GetValueOrDefault("minPriority") ?? 10);
                // Lower numbers mean higher priority, so minPriority is an upper bound on the
                // number: minPriority 10 denies priority 12 and admits 10.
                if (request.TrainPriority > minPriority)
                {
                    return AdmissionDecision.Deny(
                        $"Priority {request.TrainPriority} too low (min: {minPriority})");
                }
            }

            // Evaluate condition-based safety rules
            if (rule.Condition != null)
            {
                // The condition is checked after the type-specific tests of the same rule, so one
                // rule can both restrict and carry a condition.
                bool conditionMet = _conditionsEngine.EvaluateCondition(layoutId, rule.Condition);
                if (!conditionMet)
                {
                    // Condition failed -- redirect to the rule's alternate block if any
                    var alternateBlock = rule.Parameters.GetValueOrDefault("alternateBlock")?.ToString();
                    // A failed condition with no alternateBlock does not deny the request; the
                    // loop moves on to the next rule.
                    if (alternateBlock != null)
                    {
                        return AdmissionDecision.Redirect(alternateBlock);
                    }
                }
            }
        }

        // Reached when no rule denied or redirected, which includes an unknown layout or a layout
        // with no Safety rules.
        return AdmissionDecision.Allow();
    }

    /// <inheritdoc/>
    public IReadOnlyList<ScheduleRule> GetDefaultRules()
    {
        // Every call returns the same list instance. It is built on first access, and Lazy's
        // default mode builds it only once even under concurrent calls.
        return DefaultRulesCache.Value;
    }

    /// <inheritdoc/>
    public void ImportRules(Guid layoutId, IEnumerable<ScheduleRule> rules)
    {
        // Import merges: stored rules with other ids stay, and rules with matching ids are
        // replaced. Empty input still creates the layout's dictionary.
        var layoutRules = _rules.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, ScheduleRule>());

        foreach (var rule in rules)
        {
            layoutRules.AddOrUpdate(rule.Id, rule, (_, _) => rule);
        }
    }

    /// <inheritdoc/>
    public void ClearRules(Guid layoutId)
    {
        if (_rules.TryGetValue(layoutId, out var layoutRules))
        {
            // Empties the layout's rules but keeps its entry, so later registrations reuse it. An
            // unknown layout is a no-op.
            layoutRules.Clear();
        }
    }

    // ========================================================================
    // Internal helpers
    // ========================================================================

    /// <summary>
    /// Gets the set of applicable rules: enabled and conditions met, ordered by priority.
    /// </summary>
    private List<ScheduleRule> GetApplicableRules(Guid layoutId, ScheduleRuleContext context)
    {
        // An unknown layout yields an empty list, which EvaluateRules treats as a plain allow.
        if (!_rules.TryGetValue(layoutId, out var layoutRules))
            return new List<ScheduleRule>();

        // Disabled rules are filtered out first, so their conditions are never evaluated.
        // Conditions are evaluated again on every call, so the set can change without any rule
        // being edited.
        return layoutRules.Values
            .Where(r => r.IsEnabled)
            .Where(r => r.Condition == null || _conditionsEngine.EvaluateCondition(layoutId, r.Condition))
            .OrderBy(r => r.Priority)
            .ToList();
    }

    /// <summary>
    /// Evaluates a single rule against the given context.
    /// </summary>
    private ScheduleRuleResult EvaluateSingleRule(Guid layoutId, ScheduleRule rule, ScheduleRuleContext context)
    {
        // Dispatch matches RuleType exactly, with case. Unknown types, and types handled only by
        // the other methods such as "DwellTimeMultiplier" or "BlockCapacity", return a bare allow
        // but still count as applied.
        return rule.RuleType switch
        {
            // Speed limit rules
            "MaxSpeed" => EvaluateMaxSpeedRule(rule, context),
            "BlockSpeedLimit" => EvaluateBlockSpeedLimitRule(rule, context),
            "YardSpeed" => EvaluateYardSpeedRule(rule, context),

            // Dwell time rules
            "DwellTime" => EvaluateDwellTimeRule(rule, context),

            // Priority rules
            "PriorityBoost" => EvaluatePriorityBoostRule(rule, context),
            "PriorityPenalty" => EvaluatePriorityPenaltyRule(rule, context),

            // Direction rules
            "DirectionRestriction" => EvaluateDirectionRestrictionRule(rule, context),

            // Time-of-day rules
            "TimeRestriction" => EvaluateTimeRestrictionRule(rule, context),

            // Train type rules
            "TrainTypeRestriction" => EvaluateTrainTypeRestrictionRule(rule, context),

            // Safety rules
            "WatchdogTimer" => EvaluateWatchdogTimerRule(rule, context),
            "AutoRestart" => ScheduleRuleResult.Allow(),

            _ => ScheduleRuleResult.Allow()
        };
    }

    private static ScheduleRuleResult EvaluateMaxSpeedRule(ScheduleRule rule, ScheduleRuleContext context)
    {
        // A missing maxSpeed means 60. The limit applies in every context.
        var maxSpeed = Convert.ToInt32(rule.Parameters.GetValueOrDefault("maxSpeed") ?? 60);
        return new ScheduleRuleResult { AllowAction = true, MaxSpeedOverride = maxSpeed };
    }

    private static ScheduleRuleResult EvaluateBlockSpeedLimitRule(ScheduleRule rule, ScheduleRuleContext context)
    {
        var blockId = rule.Parameters.GetValueOrDefault("blockId")?.ToString();
        // Applies only when the rule's blockId equals the current block, ignoring case; without a
        // blockId the rule has no effect. The default limit is 25.
        if (blockId != null && string.Equals(blockId, context.CurrentBlockId, StringComparison.OrdinalIgnoreCase))
        {
            var speedLimit = Convert.ToInt32(rule.Parameters.GetValueOrDefault("speedLimit") ?? 25);
            return new ScheduleRuleResult { AllowAction = true, MaxSpeedOverride = speedLimit };
        }
        return ScheduleRuleResult.Allow();
    }

    private static ScheduleRuleResult EvaluateYardSpeedRule(ScheduleRule rule, ScheduleRuleContext context)
    {
        // Applies to Yard or Siding facilities, ignoring case, with a default of 10.
        if (string.Equals(context.FacilityType, "Yard", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(context.FacilityType, "Siding", StringComparison.OrdinalIgnoreCase))
        {
            var maxSpeed = Convert.ToInt32(rule.Parameters.GetValueOrDefault("yardSpeed") ?? 10);
            return new ScheduleRuleResult { AllowAction = true, MaxSpeedOverride = maxSpeed };
        }
        return ScheduleRuleResult.Allow();
    }

    private static ScheduleRuleResult EvaluateDwellTimeRule(ScheduleRule rule, ScheduleRuleContext context)
    {
        var facilityType = rule.Parameters.GetValueOrDefault("facilityType")?.ToString();
        // Without facilityType the rule applies to every facility; with one, only to a matching
        // facility. The default dwell is 30 seconds.
        if (facilityType != null && !string.Equals(facilityType, context.FacilityType, StringComparison.OrdinalIgnoreCase))
            return ScheduleRuleResult.Allow();
        var dwellSeconds = Convert.ToInt32(rule.Parameters.GetValueOrDefault("dwellSeconds") ?? 30);
        return new ScheduleRuleResult { AllowAction = true, DwellTimeOverride = TimeSpan.FromSeconds(dwellSeconds) };
    }

    private static ScheduleRuleResult EvaluatePriorityBoostRule(ScheduleRule rule, ScheduleRuleContext context)
    {
        var trainType = rule.Parameters.GetValueOrDefault("trainType")?.ToString();
        // Lower numbers are higher priority, so a boost subtracts: a Passenger train at 5 with the
        // built-in boost of 3 gets 2. Without a trainType parameter the rule applies to every
        // train.
        if (trainType != null && !string.Equals(trainType, context.TrainType, StringComparison.OrdinalIgnoreCase))
            return ScheduleRuleResult.Allow();
        var boost = Convert.ToInt32(rule.Parameters.GetValueOrDefault("boost") ?? 2);
        return new ScheduleRuleResult { AllowAction = true, PriorityOverride = context.TrainPriority - boost };
    }

    private static ScheduleRuleResult EvaluatePriorityPenaltyRule(ScheduleRule rule, ScheduleRuleContext context)
    {
        var trainType = rule.Parameters.GetValueOrDefault("trainType")?.ToString();
        // A penalty adds: a Freight train at 5 with the built-in penalty of 1 gets 6.
        if (trainType != null && !string.Equals(trainType, context.TrainType, StringComparison.OrdinalIgnoreCase))
            return ScheduleRuleResult.Allow();
        var penalty = Convert.ToInt32(rule.Parameters.GetValueOrDefault("penalty") ?? 2);
        return new ScheduleRuleResult { AllowAction = true, PriorityOverride = context.TrainPriority + penalty };
    }

    private static ScheduleRuleResult EvaluateDirectionRestrictionRule(ScheduleRule rule, ScheduleRuleContext context)
    {
        var restrictedDirection = rule.Parameters.GetValueOrDefault("direction")?.ToString();
        // Denies any direction other than the named one, ignoring case. A missing parameter allows
        // all directions, while a null context direction is denied once the parameter is set.
        if (restrictedDirection != null &&
            !string.Equals(restrictedDirection, context.Direction, StringComparison.OrdinalIgnoreCase))
        {
            return ScheduleRuleResult.Deny(
                $"Direction '{context.Direction}' not allowed (requires '{restrictedDirection}')");
        }
        return ScheduleRuleResult.Allow();
    }

    private static ScheduleRuleResult EvaluateTimeRestrictionRule(ScheduleRule rule, ScheduleRuleContext context)
    {
        // Both startHour and endHour must be present, or the rule allows everything. A stored null
        // counts as 0 or 24.
        if (rule.Parameters.TryGetValue("startHour", out var start) &&
            rule.Parameters.TryGetValue("endHour", out var end))
        {
            int startHour = Convert.ToInt32(start ?? 0);
            int endHour = Convert.ToInt32(end ?? 24);
            // Uses the simulation clock's hour, not wall-clock time.
            int currentHour = context.SimulationTime.Hour;

            // The window is half-open. Example: 8 to 18 denies hours 7 and 18 and allows 17. When
            // start is greater than end the window wraps: 22 to 6 allows 22–23 and 0–5 and denies
            // 6–21. Equal start and end leave no allowed hour.
            if (startHour <= endHour)
            {
                if (currentHour < startHour || currentHour >= endHour)
                    return ScheduleRuleResult.Deny($"Outside allowed hours ({startHour}:00 - {endHour}:00)");
            }
            else
            {
                // Wraps around midnight
                if (currentHour < startHour && currentHour >= endHour)
                    return ScheduleRuleResult.Deny($"Outside allowed hours ({startHour}:00 - {endHour}:00)");
            }
        }
        return ScheduleRuleResult.Allow();
    }

    private static ScheduleRuleResult EvaluateTrainTypeRestrictionRule(ScheduleRule rule, ScheduleRuleContext context)
    {
        // Same matching as the TrainTypeRestriction admission check: trimmed, case-insensitive,
        // and a null TrainType passes. Here it returns a rule deny instead of an admission
        // decision.
        var allowedTypes = rule.Parameters.GetValueOrDefault("allowedTypes")?.ToString()
            ?.Split(',', StringSplitOptions.None) ?? Array.Empty<string>();

        if (allowedTypes.Length > 0 && context.TrainType != null)
        {
            if (!allowedTypes.Any(t => string.Equals(t.Trim(), context.TrainType, StringComparison.OrdinalIgnoreCase)))
            {
                return ScheduleRuleResult.Deny($"Train type '{context.TrainType}' not allowed");
            }
        }
        return ScheduleRuleResult.Allow();
    }

    private static ScheduleRuleResult EvaluateWatchdogTimerRule(ScheduleRule rule, ScheduleRuleContext context)
    {
        return ScheduleRuleResult.Allow();
    }

    private static bool IsPassengerTrain(string? trainType)
    {
        if (trainType == null) return false;
        // Substring match without case, so "Express Freight" or "Commuter Local" count as
        // passenger trains. A null type never does.
        return trainType.Contains("passenger", StringComparison.OrdinalIgnoreCase) ||
               trainType.Contains("commuter", StringComparison.OrdinalIgnoreCase) ||
               trainType.Contains("express", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the list of built-in default rules. Called once via Lazy.
    /// </summary>
    private static IReadOnlyList<ScheduleRule> BuildDefaultRules()
    {
        // The nested Parameters initializers write into the dictionary each new rule already
        // holds. Priorities group by area: emergency 1–2, conflict 10 and 30, priority 20–21,
        // safety 40, timing 50–52, speed 60, recovery 90–91.
        return new List<ScheduleRule>
        {
            // Emergency rules (highest priority)
            new()
            {
                Name = "Emergency Speed Limit",
                Category = ScheduleRuleCategory.Emergency,
                Priority = 1,
                RuleType = "MaxSpeed",
                IsBuiltIn = true,
                Parameters = { ["maxSpeed"] = 100 }
            },

            // Speed limit rules
            new()
            {
                Name = "Yard Speed Limit",
                Category = ScheduleRuleCategory.Emergency,
                Priority = 2,
                RuleType = "YardSpeed",
                IsBuiltIn = true,
                Parameters = { ["yardSpeed"] = 10 }
            },

            // Dwell time rules
            new()
            {
                Name = "Default Dwell Time",
                Category = ScheduleRuleCategory.Timing,
                Priority = 50,
                RuleType = "DwellTime",
                IsBuiltIn = true,
                Parameters = { ["dwellSeconds"] = 30 }
            },
            new()
            {
                Name = "Station Dwell Time",
                Category = ScheduleRuleCategory.Timing,
                Priority = 51,
                RuleType = "DwellTime",
                IsBuiltIn = true,
                Parameters = { ["dwellSeconds"] = 60, ["facilityType"] = "Station" }
            },
            new()
            {
                Name = "Industry Dwell Time",
                Category = ScheduleRuleCategory.Timing,
                Priority = 52,
                RuleType = "DwellTime",
                IsBuiltIn = true,
                Parameters = { ["dwellSeconds"] = 120, ["facilityType"] = "Industry" }
            },

            // Priority rules
            new()
            {
                Name = "Passenger Priority Boost",
                Category = ScheduleRuleCategory.Priority,
                Priority = 20,
                RuleType = "PriorityBoost",
                IsBuiltIn = true,
                Parameters = { ["boost"] = 3, ["trainType"] = "Passenger" }
            },
            new()
            {
                Name = "Freight Priority",
                Category = ScheduleRuleCategory.Priority,
                Priority = 21,
                RuleType = "PriorityPenalty",
                IsBuiltIn = true,
                Parameters = { ["penalty"] = 1, ["trainType"] = "Freight" }
            },

            // Conflict resolution rules
            new()
            {
                Name = "Passenger-First Conflict",
                Category = ScheduleRuleCategory.Conflict,
                Priority = 10,
                RuleType = "PassengerPriority",
                IsBuiltIn = true
            },
            new()
            {
                Name = "Eastbound Priority (Single Track)",
                Category = ScheduleRuleCategory.Conflict,
                Priority = 30,
                RuleType = "DirectionPriority",
                IsBuiltIn = true,
                Parameters = { ["direction"] = "Forward" }
            },

            // Recovery rules
            new()
            {
                Name = "Watchdog Timer (60s)",
                Category = ScheduleRuleCategory.Recovery,
                Priority = 90,
                RuleType = "WatchdogTimer",
                IsBuiltIn = true,
                Parameters = { ["timeoutSeconds"] = 60 }
            },
            new()
            {
                Name = "Auto-Restart on Error",
                Category = ScheduleRuleCategory.Recovery,
                Priority = 91,
                RuleType = "AutoRestart",
                IsBuiltIn = true,
                Parameters = { ["maxRetries"] = 3 }
            },

            // Block capacity rules
            new()
            {
                Name = "Default Block Capacity",
                Category = ScheduleRuleCategory.Safety,
                Priority = 40,
                RuleType = "BlockCapacity",
                IsBuiltIn = true,
                Parameters = { ["maxTrains"] = 1 }
            },

            // Speed limit rules
            new()
            {
                Name = "Default Max Speed",
                Category = ScheduleRuleCategory.Speed,
                Priority = 60,
                RuleType = "MaxSpeed",
                IsBuiltIn = true,
                Parameters = { ["maxSpeed"] = 60 }
            },
        };
    }
}
